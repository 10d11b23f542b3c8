/*
 * Decides whether and how a caught exception is logged. Validation exceptions are not logged.
 * Exceptions of four data and session types are logged as information, matched by exact type so
 * that subclasses don't count, and so are faults whose code name is the company-file login failure
 * code. The type set is built once, on first use.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using VALNEVIK.Huxley.API;

namespace VALNEVIK.Huxley.ServiceModel
{
	public class ExceptionWatcher : IExceptionWatcher
	{
		private static readonly Lazy<HashSet<Type>> InformationFilter = new Lazy<HashSet<Type>>(InitialiseInformationFilter);

		public bool IsExceptionValidToLog(Exception e)
		{
			if (e is HuxleyValidationException)
			{
				return false;
			}

			return true;
		}

		public bool LogAsInformation(Exception e)
		{
			if (InformationFilter.Value.Contains(e.GetType()))
			{
				return true;
			}

			var faultException = e as FaultException;
			if (faultException != null && faultException.Code.Name == IdentityModel.FaultCodes.CompanyFileLoginFailed)
			{
				return true;
			}

			return false;
		}

		private static HashSet<Type> InitialiseInformationFilter()
		{
			return new HashSet<Type>
			{
				typeof (HuxleyDataChangedConflictException),
				typeof(HuxleySessionTimeoutException),
				typeof(HuxleyDataSessionReadOnlyException),
				typeof(HuxleyDataNotFoundException)
			};
		}
	}
}
