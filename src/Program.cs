/*
 * Starts the web host. Build sets up Serilog and binds some settings sections into singletons and
 * others into static classes. It then registers the internal EF context, repositories, general
 * services, hosted services and health checks, and maps a WebSocket endpoint and a JSON health
 * endpoint. Start makes the schema and then runs the settings, container, migration and source
 * steps in sequence before Main calls Run. Each WebSocket stays registered with
 * WsConnectionManager until the client closes or drops.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Reflection;
using LorlaNor.Abstract.Shared.Config.Options;
using LorlaNor.Core;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Configuration.AppConfigs;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Data;
using LorlaNor.Services;
using LorlaNor.Services.Misc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Serilog;

/// <summary>The start: builds the program from its settings, prepares the database and runs the start-up steps.</summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Start runs before Run, so the schema and start-up steps finish before the host serves
        // requests or starts hosted services.
        var app = Build(args);
        Start(app);
        app.Run();
    }

    public static WebApplication Build(string[] args)
    {
        // Local times (DateTime.Now) and UTC times are both stored as given, in "timestamp without time zone";
        // Npgsql reads this once, at its first use.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // The content root is the executable's folder, so settings files are found there whatever
        // the working directory is.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var configuration = builder.Configuration;

        // Logs go to the console only; Microsoft sources log from Warning up, except host lifetime
        // messages at Information.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .WriteTo.Console().CreateLogger();
        builder.Host.UseSerilog();

        var apiConfig = configuration.GetSection(nameof(ApiConfig)).Get<ApiConfig>();
        var dbConfig = configuration.GetSection(nameof(DbConfig)).Get<DbConfig>();
        // The static settings are read before AddGeneralServices, which builds the Mongo client and Redis options from them.
        BindStatic(configuration.GetSection(nameof(RedisConfig)), typeof(RedisConfig));
        BindStatic(configuration.GetSection(nameof(MongoDbConfig)), typeof(MongoDbConfig));
        BindStatic(configuration.GetSection(nameof(TInfo)), typeof(TInfo));

        var services = builder.Services;
        services.AddSingleton(apiConfig);
        services.AddSingleton(dbConfig);
        services.AddSingleton(Log.Logger);
        services.AddDbContext<InternalContextBase>(o => o.UseNpgsql(dbConfig.ConnectionStringInternal));
        // Both interfaces resolve to the same open generic as a transient, so each resolution
        // builds a new repository and repeats its context lookup.
        services.AddTransient(typeof(IRepository<>), typeof(OpenSourceRepository<>));
        services.AddTransient(typeof(IQueryRepository<>), typeof(OpenSourceRepository<>));
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddGeneralServices(apiConfig);
        // Hosted services start inside app.Run, so they start only after Start has returned.
        services.AddHostedService<ApiKeyBootstrapHostedService>();
        services.AddHostedService<NotificationRetentionHostedService>();
        services.AddHostedService<PostgreSqlNotifyService>();
        services.AddHealthChecks()
            .AddCheck<ApiCheckService>("Api")
            .AddCheck<DiscHealthCheckService>("Disc")
            .AddCheck<DnsHealthCheckService>("Dns")
            .AddCheck<WorkerCheckService>("Worker");

        var app = builder.Build();
        // This needs the built service provider, so it can only come after builder.Build.
        EngineContext.Initialize(app.Services);

        // This must come before the /ws map so that upgrade requests are recognised as WebSocket
        // requests.
        app.UseWebSockets();
        app.Map("/ws", HandleWebSocket);
        // The body has the form {status, checks: {Api: {status, description}, ...}}, and the HTTP
        // status keeps the default mapping, so Unhealthy answers 503.
        app.MapHealthChecks("/health", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
        {
            ResponseWriter = (context, report) => context.Response.WriteAsync(JsonConvert.SerializeObject(new
            {
                status = report.Status.ToString(),
                checks = report.Entries.ToDictionary(e => e.Key, e => new { status = e.Value.Status.ToString(), description = e.Value.Description })
            }))
        });
        return app;
    }

    /// <summary>Makes the schema, then runs the start-up steps in the order their comments require.</summary>
    public static void Start(WebApplication app)
    {
        // The context is scoped, so a scope is created and disposed around EnsureSchema.
        using (var scope = app.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<InternalContextBase>().EnsureSchema();

        app.LoadSettings();
        app.ConfigureContainer();
        app.ApplyPendingMigrations();
        app.InstallSources();
    }

    /// <summary>Hands each accepted socket to the connection manager, and closes it through it when the client leaves.</summary>
    private static async Task HandleWebSocket(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var manager = context.RequestServices.GetRequiredService<WsConnectionManager>();
        var socket = await context.WebSockets.AcceptWebSocketAsync();
        var id = manager.AddSocket(socket);
        // Incoming messages are read and discarded, and a message over 1024 bytes takes several
        // passes. Only a close frame ends the loop.
        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                // RequestAborted cancels the read when the client drops, and the catch below
                // absorbs that cancellation.
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }

        // This is reached after a close frame, an abort or the socket leaving Open.
        // CancellationToken.None keeps the close from being cancelled by an already aborted
        // request.
        await manager.CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None, id);
    }

    private static void BindStatic(IConfigurationSection section, Type type)
    {
        // Only top-level children are read, and keys with no matching public static property are
        // skipped. A value such as "6379" is converted with the invariant culture to the
        // property's type, for example int.
        foreach (var child in section.GetChildren())
        {
            var property = type.GetProperty(child.Key, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            property?.SetValue(null, Convert.ChangeType(child.Value, property.PropertyType, CultureInfo.InvariantCulture));
        }
    }
}
