// Stand-in for LLBLGen Pro's ORMException (SD.LLBLGen.Pro.ORMSupportClasses), which no package
// serves.
using System;
using System.Runtime.Serialization;

namespace SD.LLBLGen.Pro.ORMSupportClasses
{
    [Serializable]
    public class ORMException : Exception
    {
        public ORMException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ORMException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
