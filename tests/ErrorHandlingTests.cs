/*
 * Exercises the server error handler and the client inspector together. The handler turns an
 * exception into a SOAP 1.1 fault, the client inspector reads that fault back, and the test checks
 * which exception type the client throws. Other tests check which errors the handler reports as
 * handled and how the exception watcher sorts errors for logging. The last test checks that the
 * endpoint behavior replaces a data contract serializer behavior with the net data contract one.
 */
using System;
using System.Data.SqlServerCe;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using SD.LLBLGen.Pro.ORMSupportClasses;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.IdentityModel;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;
using VALNEVIK.Huxley.Utilities.Context;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    public class ErrorHandlingTests
    {
        /// <summary>
        /// xUnit makes a new ErrorHandlingTests instance for each test, so each test gets its own
        /// handler and watcher.
        /// </summary>
        private readonly IErrorHandler _errorHandler = new ErrorHandler(new ExceptionWatcher());

        /// <summary>The fault ErrorHandler makes, read back by the client inspector.</summary>
        private Exception FaultThrownOnTheClient(Exception error)
        {
            Message fault = null;
            // The fault starts null and is filled by ProvideFault through the ref parameter.
            _errorHandler.ProvideFault(error, MessageVersion.Soap11, ref fault);
            IClientMessageInspector inspector = new ExceptionHandingClientMessageInspector();
            // AfterReceiveReply turns the fault back into a thrown exception. Record.Exception
            // captures it, or returns null if nothing is thrown, and no correlation state is
            // passed.
            return Record.Exception(() => inspector.AfterReceiveReply(ref fault, null));
        }

        [Fact]
        public void SqlCeExceptionsBecomeHuxleySqlCeOrFileLockedExceptions()
        {
            // The same exception type maps to different client exceptions by its message: a
            // sharing-violation message becomes FileLockedException, and another message becomes
            // HuxleySqlCeException.
            Assert.IsType<HuxleySqlCeException>(FaultThrownOnTheClient(new SqlCeException("The table is missing.")));
            Assert.IsType<FileLockedException>(FaultThrownOnTheClient(new SqlCeException("There is a file sharing violation.")));
        }

        [Fact]
        public void SqlCeExceptionInsideAnApplicationOrOrmExceptionBecomesADataException()
        {
            // The SQL CE exception sits two levels down, inside an InvalidOperationException, and
            // the outer exception carries a code of its own.
            var application = FaultThrownOnTheClient(new HuxleySecurityException(ExceptionCodes.MissingCompanyFileAccessToken,
                new InvalidOperationException("outer", new SqlCeException("inner"))));
            var orm = FaultThrownOnTheClient(new ORMException("save failed", new SqlCeException("inner")));

            // The application exception keeps its own code, while the ORM exception gets
            // TransactionFailure. In the application case, the inner exception on the client is
            // the translated SQL CE one.
            Assert.Equal(ExceptionCodes.MissingCompanyFileAccessToken, Assert.IsType<HuxleyDataException>(application).ExceptionCode);
            Assert.IsType<HuxleySqlCeException>(application.InnerException);
            Assert.Equal(ExceptionCodes.TransactionFailure, Assert.IsType<HuxleyDataException>(orm).ExceptionCode);
        }

        [Fact]
        public void FaultExceptionIsNotHandled()
        {
            // HandleError returns false for a FaultException and true for an ordinary exception.
            Assert.False(_errorHandler.HandleError(new FaultException("refused")));
            Assert.True(_errorHandler.HandleError(new InvalidOperationException()));
        }

        [Fact]
        public void WatcherSkipsValidationAndLogsExpectedFailuresAsInformation()
        {
            var watcher = new ExceptionWatcher();

            // Validation exceptions are not logged at all. LogAsInformation is true for data
            // conflicts, session timeouts, read-only sessions, missing data and a fault carrying
            // the company file login code. It is false for other fault codes and for a general
            // data exception.
            Assert.False(watcher.IsExceptionValidToLog(new HuxleyValidationException(new API.Core.Validation.IValidationResult[0], "invalid")));
            Assert.True(watcher.IsExceptionValidToLog(new InvalidOperationException()));
            Assert.True(watcher.LogAsInformation(new HuxleyDataChangedConflictException("changed")));
            Assert.True(watcher.LogAsInformation(new HuxleySessionTimeoutException("timed out")));
            Assert.True(watcher.LogAsInformation(new HuxleyDataSessionReadOnlyException("read only")));
            Assert.True(watcher.LogAsInformation(new HuxleyDataNotFoundException("missing")));
            Assert.True(watcher.LogAsInformation(new FaultException("bad password", new FaultCode(FaultCodes.CompanyFileLoginFailed))));
            Assert.False(watcher.LogAsInformation(new FaultException("other", new FaultCode("Other"))));
            Assert.False(watcher.LogAsInformation(new HuxleyDataException(ExceptionCodes.TransactionFailure, null)));
        }

        [Fact]
        public void HuxleyEndpointBehaviorSwapsThePresentSerializerForTheNetDataContractOne()
        {
            // The first operation of the test contract gets a plain data contract serializer
            // behavior at index 0, so the swap can be checked at that exact position.
            var contract = ContractDescription.GetContract(typeof(IGatewayService));
            var operation = contract.Operations[0];
            operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
            operation.Behaviors.Insert(0, new DataContractSerializerOperationBehavior(operation));
            var endpoint = new ServiceEndpoint(contract, new BasicHttpBinding(), new EndpointAddress("http://localhost/GatewayService.svc"));

            IEndpointBehavior behavior = new HuxleyEndpointBehavior(new NetworkContext("localhost", 1), ConfigurationHelper.Instance);
            // The swap happens during AddBindingParameters. The binding parameter collection
            // itself is not inspected.
            behavior.AddBindingParameters(endpoint, new BindingParameterCollection());

            // The replacement lands at the same index and allows an object graph of int.MaxValue
            // items.
            var replaced = Assert.IsType<NetDataContractSerializerOperationBehavior>(operation.Behaviors[0]);
            Assert.Equal(int.MaxValue, replaced.MaxItemsInObjectGraph);
            // Exactly one match remains after the swap, so the operation is not left with both
            // serializer behaviors.
            Assert.Single(operation.Behaviors.FindAll<DataContractSerializerOperationBehavior>());
        }
    }
}
