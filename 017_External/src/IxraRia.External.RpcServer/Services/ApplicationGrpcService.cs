/*
 * Answers application-level gRPC calls: each override logs the request, asks the shared
 * RpcHandlerFactory for the matching handler, calls it and copies the result into a generated
 * protobuf response. Handlers are looked up on every call and never stored in fields. Every
 * override runs its work through InvokeRpcHandler, so a failure reaches the client as a gRPC
 * status rather than as a raw server exception. Handlers that return plain values are wrapped with
 * Task.FromResult so the same async wrapper serves both kinds of call.
 */
using IxraRia.Common.Logging;
using IxraRia.External.RpcServer.Generated;
using IxraRia.External.RpcServer.RpcHandlers;
using Grpc.Core;

namespace IxraRia.External.RpcServer.Services;

/// <summary>
/// This class handles all application-specific Protobuf API calls.
/// </summary>
internal class ApplicationGrpcService : ApplicationService.ApplicationServiceBase
{
    /// <summary>
    /// Taken from LogManager when the service is constructed, not passed in through the
    /// constructor.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly RpcHandlerFactory _rpcHandlerFactory;

    /// <summary>
    /// The factory is stored as given and is only used later, when a call arrives.
    /// </summary>
    public ApplicationGrpcService(RpcHandlerFactory rpcHandlerFactory)
    {
        _rpcHandlerFactory = rpcHandlerFactory;
    }

    public override async Task<ApplicationStateResponse> GetState(ApplicationStateRequest request, ServerCallContext context)
    {
        _logger.Trace("Get state request received.");
        return await InvokeRpcHandler(async () =>
        {
            GetApplicationStateRpcHandler getApplicationStateRpcHandler = _rpcHandlerFactory.GetRpcHandler<GetApplicationStateRpcHandler>();
            ApplicationStateInfo applicationState = await getApplicationStateRpcHandler.GetApplicationState();
            // The two error fields are copied only when they have a value. An absent value then
            // stays unset in the response instead of being assigned null on a generated message.
            ApplicationAuthState authState = new ApplicationAuthState { AuthState = applicationState.AuthState };
            if (applicationState.AuthErrorCode is not null)
            {
                authState.AuthErrorCode = applicationState.AuthErrorCode;
            }

            if (applicationState.AuthErrorKey is not null)
            {
                authState.AuthErrorKey = applicationState.AuthErrorKey;
            }

            return new ApplicationStateResponse
            {
                AuthState = authState,
                NetworkState = applicationState.NetworkState,
            };
        });
    }

    public override async Task<LoginResponse> Login(LoginRequest request, ServerCallContext context)
    {
        _logger.Trace("Login request received.");
        return await InvokeRpcHandler(async () =>
        {
            LoginServiceRpcHandler loginServiceRpcHandler = _rpcHandlerFactory.GetRpcHandler<LoginServiceRpcHandler>();
            // The optional firm name is read only when the client actually sent it. Otherwise null
            // is passed, which lets the handler tell "not sent" apart from the empty string an
            // unset protobuf field reads as.
            bool loginResult = await loginServiceRpcHandler.Login(
                request.UserName,
                request.Password,
                request.TotpCode,
                request.HasFirmName ? request.FirmName : null);
            return new LoginResponse { Result = loginResult };
        });
    }

    public override async Task<LogoutResponse> Logout(LogoutRequest request, ServerCallContext context)
    {
        _logger.Trace("Logout request received.");

        return await InvokeRpcHandler(async () =>
        {
            LoginServiceRpcHandler loginServiceRpcHandler = _rpcHandlerFactory.GetRpcHandler<LoginServiceRpcHandler>();
            await loginServiceRpcHandler.Logout();
            return new LogoutResponse();
        });
    }

    public override async Task<QuitResponse> Quit(QuitRequest request, ServerCallContext context)
    {
        _logger.Trace("Quit request received.");

        return await InvokeRpcHandler(async () =>
        {
            QuitRpcHandler quitRpcHandler = _rpcHandlerFactory.GetRpcHandler<QuitRpcHandler>();
            await quitRpcHandler.SendQuit();
            return new QuitResponse();
        });
    }

    public override async Task<LoggingExceptionsResponse> GetLoggingExceptions(LoggingExceptionsRequest request,
        ServerCallContext context)
    {
        _logger.Trace("Get logging exceptions request received.");

        // A non-async lambda is used because GetLoggingExceptions returns its array synchronously;
        // Task.FromResult adapts it to the wrapper's Func<Task<TResult>>.
        return await InvokeRpcHandler(() =>
        {
            DiagnosticLoggingExceptionsHandler diagnosticLoggingExceptionsHandler = _rpcHandlerFactory.GetRpcHandler<DiagnosticLoggingExceptionsHandler>();
            LoggingExceptionInfo[] exceptions = diagnosticLoggingExceptionsHandler.GetLoggingExceptions();
            // The collection initializer adds every element of the array to the repeated field. An
            // empty array gives an empty list.
            LoggingExceptionsResponse loggingExceptionsResponse = new()
            {
                Exceptions = { exceptions }
            };
            return Task.FromResult(loggingExceptionsResponse);
        });
    }

    public override async Task<CurrentCountryCodeResponse> GetCurrentCountryCode(CurrentCountryCodeRequest request,
        ServerCallContext context)
    {
        _logger.Trace("Get current country code request received.");

        return await InvokeRpcHandler(() =>
        {
            GetCurrentCountryCodeRpcHandler rpcHandler = _rpcHandlerFactory.GetRpcHandler<GetCurrentCountryCodeRpcHandler>();
            string? countryCode = rpcHandler.GetCurrentCountryCode();
            CurrentCountryCodeResponse response = new();
            // A null country code leaves the field unset, so the client sees no country code
            // rather than the call failing.
            if (countryCode is not null)
            {
                response.CountryCode = countryCode;
            }
            return Task.FromResult(response);
        });
    }

    public override async Task<LoadedCountryCodesResponse> GetLoadedCountryCodes(LoadedCountryCodesRequest request,
        ServerCallContext context)
    {
        _logger.Trace("Get loaded country codes request received.");

        return await InvokeRpcHandler(() =>
        {
            GetLoadedCountryCodesRpcHandler rpcHandler =
                _rpcHandlerFactory.GetRpcHandler<GetLoadedCountryCodesRpcHandler>();
            // Each code returned by the handler is added to the repeated field in the order the
            // handler returns it.
            LoadedCountryCodesResponse response = new()
            {
                CountryCodes = { rpcHandler.GetLoadedCountryCodes() }
            };
            return Task.FromResult(response);
        });
    }

    public override async Task<InitializationStateResponse> GetInitializationState(InitializationStateRequest request,
        ServerCallContext context)
    {
        _logger.Trace("Get initialization state request received.");

        return await InvokeRpcHandler(() =>
        {
            GetInitializationStateRpcHandler rpcHandler = _rpcHandlerFactory.GetRpcHandler<GetInitializationStateRpcHandler>();
            bool initialized = rpcHandler.IsInitialized();
            InitializationStateResponse response = new()
            {
                IsInitialized = initialized,
            };
            return Task.FromResult(response);
        });
    }

    /// <summary>
    /// The catch for RpcException comes first because RpcException also derives from Exception. A
    /// handler that raises its own status keeps it: it is logged as a warning and rethrown with
    /// "throw;", which keeps the stack. Any other exception, cancellation included, is logged as an
    /// error and becomes StatusCode.Internal, with the exception message as the detail. For
    /// example, InvalidOperationException("busy") reaches the client as Internal with detail
    /// "busy". ConfigureAwait(false) stops the continuation from resuming on a captured context.
    /// </summary>
    private async Task<TResult> InvokeRpcHandler<TResult>(Func<Task<TResult>> asyncRpcHandler)
    {
        try
        {
            return await asyncRpcHandler().ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            _logger.Warn(ex, "RPC service handler answered with a status of its own.", ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RPC service handler failed.");
            throw new RpcException(new Status(StatusCode.Internal, ex.Message, ex));
        }
    }
}
