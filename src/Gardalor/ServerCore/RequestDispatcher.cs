using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Gardalor.ClientServer;
using Gardalor.ClientServer.Response;
using Gardalor.CommandExecutive;
using Gardalor.Protection;

namespace Gardalor.ServerCore
{
    /// <summary>
    /// Finds the processor of a request among the classes marked RequestProcessorRegInfo, applies
    /// the attribute's checks, creates the processor and runs it.
    /// </summary>
    public class RequestDispatcher
    {
        /// <summary>
        /// Property names in the request line may be of any case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly Dictionary<string, Type> _processorTypes = new Dictionary<string, Type>();
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>
        /// The services are what processor constructors may ask for, by the interfaces they implement.
        /// </summary>
        public RequestDispatcher(params object[] services)
        {
            foreach (object service in services)
            {
                foreach (Type serviceType in service.GetType().GetInterfaces())
                {
                    // A later service that implements the same interface replaces the earlier one.
                    // A service that implements no interface can never be injected.
                    _services[serviceType] = service;
                }
            }
            // Only processors in this assembly are found.
            foreach (Type type in typeof(RequestDispatcher).Assembly.GetTypes())
            {
                if (type.GetCustomAttribute<RequestProcessorRegInfoAttribute>() != null)
                {
                    // The key is the request class name, which "Type" must match exactly, case
                    // included. If two processors take the same request type, the last one found
                    // wins.
                    _processorTypes[RequestTypeOf(type).Name] = type;
                }
            }
        }

        private static Type RequestTypeOf(Type processorType)
        {
            Type type = processorType;
            // Walks up to the first generic base type and takes its first type argument. A marked
            // class with no generic base reaches a null BaseType and throws here, inside the
            // constructor.
            while (!type.IsGenericType)
            {
                type = type.BaseType;
            }
            return type.GetGenericArguments()[0];
        }

        /// <summary>
        /// Handles one request line. The processor's data goes to the sink; the returned object is
        /// the closing line: done, or the error's message.
        /// </summary>
        public object Handle(string line, IReplySink sink)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(line))
                {
                    JsonElement typeElement;
                    // A missing "Type" gives null, reported as an unknown type. A "Type" that is
                    // not a string throws and comes back as an error line.
                    string typeName = document.RootElement.TryGetProperty("Type", out typeElement) ? typeElement.GetString() : null;
                    Type processorType;
                    if (typeName == null || !_processorTypes.TryGetValue(typeName, out processorType))
                    {
                        throw new ServerRequestErrorException("Unknown request type: " + typeName);
                    }
                    // The same JSON object is read twice, as the request and as the client
                    // context, so client fields sit at top level beside the request's own fields.
                    ServerRequest request = (ServerRequest)document.RootElement.Deserialize(RequestTypeOf(processorType), JsonOptions);
                    ClientContext client = document.RootElement.Deserialize<ClientContext>(JsonOptions);
                    // Checks run before the processor is created, so a refused request never
                    // constructs one.
                    CheckAccess(processorType.GetCustomAttribute<RequestProcessorRegInfoAttribute>(), processorType, request, client);
                    Execute(Create(processorType, client), request, sink);
                }
                return new { Done = true };
            }
            catch (Exception ex)
            {
                // constructor.Invoke wraps a constructor's exception in TargetInvocationException;
                // unwrapping it sends the real message.
                Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                LoggerFactory.GetLogger().LogInfo("Request refused or failed: " + error.Message);
                // The message goes back to the client as the closing line.
                return new { Error = error.Message };
            }
        }

        private void CheckAccess(RequestProcessorRegInfoAttribute regInfo, Type processorType, ServerRequest request, ClientContext client)
        {
            // With NeedAuth, an IAuthorizator must be among the services; otherwise the lookup
            // throws and the client gets that error.
            if (regInfo.NeedAuth && ((IAuthorizator)_services[typeof(IAuthorizator)]).TryGetAuthenticatedUser(request.AuthInfo) == null)
            {
                throw new ServerAccessDeniedException(processorType.Name);
            }
            if (regInfo.NeedLicense && !ServerContext.IsLicensed())
            {
                throw new ServerRequestErrorException("The server holds no licence");
            }
            if (regInfo.NeedConfig && ServerContext.ServerSettings == null)
            {
                throw new ServerRequestErrorException("The server has no configuration");
            }
            // This reads ServerSettings without a null check, so it relies on NeedConfig or on
            // settings being present. The order of the checks decides which refusal the client
            // sees.
            if (regInfo.NeedSameVersion && client.ProtocolVersion != ServerContext.ServerSettings.ProtocolVersion)
            {
                throw new ServerRequestErrorException("The client's protocol version is not the server's");
            }
            // In the Licensing state only processors marked CanExecuteWhenIncorrectState run.
            if (!regInfo.CanExecuteWhenIncorrectState && ServerContext.GetState() != ServerStates.Working)
            {
                throw new ServerRequestErrorException("The server is in the state " + ServerContext.GetState());
            }
        }

        /// <summary>
        /// Creates a processor for the client, handing its constructor the services it asks for.
        /// </summary>
        public RequestProcessorBase Create(Type processorType, ClientContext client)
        {
            // GetConstructors returns no particular order, so a processor should have just one
            // public constructor.
            ConstructorInfo constructor = processorType.GetConstructors()[0];
            // Each parameter type must be a registered interface exactly; any other type throws
            // KeyNotFoundException.
            object[] arguments = constructor.GetParameters().Select(p => _services[p.ParameterType]).ToArray();
            // Static, and set only for the duration of the constructor call. The finally clears it
            // even when the constructor throws.
            RequestProcessorBase.CreatingFor = client;
            try
            {
                return (RequestProcessorBase)constructor.Invoke(arguments);
            }
            finally
            {
                RequestProcessorBase.CreatingFor = null;
            }
        }

        /// <summary>
        /// Runs a created processor on its request. An info channel is kept in the registry while it
        /// runs.
        /// </summary>
        public static void Execute(RequestProcessorBase processor, ServerRequest request, IReplySink sink)
        {
            if (!(processor is IEventChannel))
            {
                processor.Run(request, sink);
                return;
            }
            // Registered under the request's Id before Run starts, so other requests can find the
            // channel by that Id for as long as it runs.
            InfoChannelRegistry.Add(request.Id, processor);
            try
            {
                processor.Run(request, sink);
            }
            finally
            {
                // Removed even when Run throws.
                InfoChannelRegistry.Remove(request.Id);
            }
        }
    }
}
