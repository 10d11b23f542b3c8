/*
 * Marks a class with one or more service contract types; the constructor rejects null, so
 * ServiceContractType is never null.
 */
using System;

namespace VALNEVIK.Huxley.ServiceModel
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class EndpointContractAttribute : Attribute
	{
		public EndpointContractAttribute(Type serviceContractType)
		{
			if (serviceContractType == null)
			{
				throw new ArgumentNullException("serviceContractType");
			}

			ServiceContractType = serviceContractType;
		}

		public Type ServiceContractType { get; private set; }
	}
}
