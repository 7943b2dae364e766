/*
 * Abstract WCF base that a REST service derives from and installs as a service behavior. Once
 * applied, it registers itself as the error handler of every channel dispatcher. Errors then reach
 * HandleError, which logs them, and ProvideFault, which turns an exception with no fault into a
 * bare HTTP response with status 400 or 500. Context and WebContext expose the current call's
 * contexts, and ListAPIs reflects over the contract interfaces to list their UriTemplate routes.
 * All members are virtual, so a derived service can override the handling.
 */
using Dalravik.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Dalravik.WEB {
    /// <summary>
    ///     REST Service Host
    /// </summary>
    [Obsolete]
    public abstract class RESTHostBase : IServiceBehavior, IErrorHandler {
        protected static Logger logger = Logger.GetLogger(); //상속 클래스 로그 통일을 위함 protected

        /// <summary>
        ///     RESTful context
        /// </summary>
        protected OperationContext Context {
            // Returns the context of the call on the current thread, so it is null outside a
            // service operation.
            get { return OperationContext.Current; }
        }

        /// <summary>
        /// Web context
        /// </summary>
        protected WebOperationContext WebContext {
            get { return WebOperationContext.Current; }
        }

        /// <summary>
        ///     Add the ability to expose the endpoints.
        /// </summary>
        public virtual void AddBindingParameters(ServiceDescription d, ServiceHostBase hb, Collection<ServiceEndpoint> eps, BindingParameterCollection bps) { }

        /// <summary>
        ///     Provide modifications to enable this behavior to work on the ChannelDispatcher
        /// </summary>
        public virtual void ApplyDispatchBehavior(ServiceDescription d, ServiceHostBase hb) {
            // The cast assumes each dispatcher is a ChannelDispatcher; any other kind throws
            // InvalidCastException.
            foreach (var e in hb.ChannelDispatchers) {
                //- All scenarios, exceptions encountered in the operation. If this exception occurs within a service operation, a Fault Exception must be generated
                //  To generate, look at the IErrorHandler.ProvideFault() method (service task in the WCF fault control error code criteria)
                //- Session and Instance scenarios. When an exception condition arises in a service, the InstanceContext must be marked as faulted so that no further messages are deliver
                //  To do this, look at the IErrorHandler.HandleError() method (control the state of the service instance when an exception occurs in the service)
                //- For all other scenarios, if an exception can cause the message signal the message loop
                //  To do this, look at the IErrorHandler.HandleError() method (exception conditions handled)
                ((ChannelDispatcher)e).ErrorHandlers.Add(this);
            }
        }

        /// <summary>
        /// Provides an opportunity to inspect the service host and service description to confirm that the service can run successfully
        /// </summary>
        public virtual void Validate(ServiceDescription d, ServiceHostBase hb) { }

        /// <summary>
        ///     Optionally adds custom binding support parameters so that the binding can support the client
        ///     IEndpointBehavior methods for description, please refer
        /// </summary>
        public virtual void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bps) { }

        /// <summary>
        ///     Returns true if able to handle the exception.
        ///     Returns false, so that the dispatcher takes the answer from ProvideFault (Mono's asks for it only then).
        ///     If false is returned, and the caller's condition is Session or Instance, and InstanceContextMode is not set to Single,
        ///     then the caller may continue to send messages to the service.
        /// </summary>
        public virtual bool HandleError(Exception e) {
            // Logging happens for each error the dispatcher reports, whether or not a fault was
            // already supplied.
            logger.E(e);

            return false;
        }

        /// <summary>
        ///     Enable the Service, unified output behavior of the WCF exceptions
        /// </summary>
        /// <param name="e">Service Exception</param>
        /// <param name="version">SOAP Version</param>
        /// <param name="fault">Message to return to the client</param>
        public virtual void ProvideFault(Exception e, MessageVersion version, ref Message fault) {
            // A fault already prepared by WCF or an earlier handler is left as it is.
            if (fault != null) return;
            //plain HTTP error: a body that cannot be read is the caller's, anything else the service's
            fault = Message.CreateMessage(version, null);
            // The web host reads the status code from this property. The message has no body, so
            // the client sees only the status: 400 for a SerializationException, 500 for a
            // NullReferenceException.
            fault.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty {
                StatusCode = e is SerializationException ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError
            };
        }

        /// <summary>
        /// Defined all service instances, it returns as a string List
        /// </summary>
        protected List<string> ListAPIs() {
            // Only interfaces carrying ServiceContractAttribute count, and from their methods'
            // attributes only the UriTemplate named argument is taken. An operation with
            // [WebGet(UriTemplate = "status")] and one with [WebInvoke(UriTemplate =
            // "items/{id}")] give ["items/{id}", "status"], and operations without a UriTemplate
            // add nothing.
            return GetType().GetInterfaces()
                .Where(x => x.GetCustomAttributes(true).Any(y => y.GetType().Equals(typeof(ServiceContractAttribute)))) //skip System.Runtime.Serialization.IExtensibleObject`1[TOpResult.IOpWebService]
                .SelectMany(x => x.GetMethods()).SelectMany(x => x.GetCustomAttributesData()).SelectMany(x => x.NamedArguments).Where(x => x.MemberInfo.Name.Equals("UriTemplate"))
                .Select(x => x.TypedValue.Value.ToString()).OrderBy(x => x)
                .ToList();
        }
    }
}
