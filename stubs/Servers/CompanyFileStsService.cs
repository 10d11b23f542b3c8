// Plain stand-in for the company file sign-in service (the server behind ICompanyFileSts): it hands
// out login session ids, and refuses a password sign-in with a blank password, or a refresh of a
// session it did not issue, with a fault whose code is FaultCodes.CompanyFileLoginFailed.
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using VALNEVIK.Huxley.IdentityModel;
using VALNEVIK.Huxley.ServiceModel;

namespace VALNEVIK.Huxley.Stubs.Servers
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CompanyFileStsService : ICompanyFileSts
    {
        private readonly ConcurrentDictionary<Guid, Guid> _sessions = new ConcurrentDictionary<Guid, Guid>();
        private int _signIns;

        /// <summary>How many sign-ins (password or identity) were served.</summary>
        public int SignIns => _signIns;

        public Guid Authenticate(Guid companyFileId, string cfUsername, string cfPassword)
        {
            if (string.IsNullOrEmpty(cfPassword))
            {
                throw new FaultException("A company file password is required.", new FaultCode(FaultCodes.CompanyFileLoginFailed));
            }

            return Issue(companyFileId);
        }

        public Guid AuthenticateUsingMydot(Guid companyFileId, string mydotIdentity)
        {
            return Issue(companyFileId);
        }

        public void Refresh(Guid loginSessionId, Guid companyFileId)
        {
            Guid fileId;
            if (!_sessions.TryGetValue(loginSessionId, out fileId) || fileId != companyFileId)
            {
                throw new FaultException("The login session is unknown.", new FaultCode(FaultCodes.CompanyFileLoginFailed));
            }
        }

        public void Dispose()
        {
        }

        private Guid Issue(Guid companyFileId)
        {
            Interlocked.Increment(ref _signIns);
            var session = Guid.NewGuid();
            _sessions[session] = companyFileId;
            return session;
        }
    }
}
