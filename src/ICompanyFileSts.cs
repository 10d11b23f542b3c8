/*
 * WCF contract of the company-file STS. Callers can log in to a company file with its own
 * credentials or a mydot identity, each returning a Guid, and refresh an existing login session.
 * HuxleyEndpointBehavior creates channels for it.
 */
using System;
using System.ServiceModel;

namespace VALNEVIK.Huxley.ServiceModel
{
    [ServiceContract]
    public interface ICompanyFileSts : IDisposable
    {
        [OperationContract]
        Guid Authenticate(Guid companyFileId, string cfUsername, string cfPassword);

        [OperationContract]
        void Refresh(Guid loginSessionId, Guid companyFileId);

        [OperationContract]
        Guid AuthenticateUsingMydot(Guid companyFileId, string mydotIdentity);
    }
}
