// Stand-in for Core.RabbitMqTransport: an in-process bus, so nothing here needs a RabbitMQ server.
// A publisher and a consumer meet when their configuration sections name the same "Exchange".

using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Core.RabbitMqTransport
{
    public interface IBusPublisher<in T>
    {
        /// <summary>
        /// Returns once the message is queued.
        /// </summary>
        Task Publish(T message, CancellationToken cancellationToken = default);
    }

    public interface IBusConsumer<in T>
    {
        Task<BusConsumingResult> Consume(T message);
    }

    public enum BusConsumingResult
    {
        Commit,
        MoveToErrorQueue
    }

    public static class BusServiceCollectionExtensions
    {
        public static IServiceCollection AddBusPublisher<T>(this IServiceCollection services, IConfiguration section)
        {
            services.TryAddSingleton<InProcessBus>();
            return services.AddSingleton<IBusPublisher<T>>(provider =>
                new BusPublisher<T>(provider.GetRequiredService<InProcessBus>().Queue(section["Exchange"]!)));
        }

        public static IServiceCollection AddBusConsumer<TConsumer, TMessage>(this IServiceCollection services,
            IConfiguration section) where TConsumer : class, IBusConsumer<TMessage>
        {
            services.TryAddSingleton<InProcessBus>();
            services.AddScoped<TConsumer>();
            return services.AddSingleton<IHostedService>(provider => new BusConsumer<TConsumer, TMessage>(
                provider.GetRequiredService<InProcessBus>().Queue(section["Exchange"]!),
                provider.GetRequiredService<IServiceScopeFactory>(),
                provider.GetRequiredService<ILogger<TConsumer>>()));
        }
    }

    /// <summary>
    /// One queue of JSON bodies per exchange name.
    /// </summary>
    internal sealed class InProcessBus
    {
        private readonly ConcurrentDictionary<string, Channel<string>> _queues = new();

        public Channel<string> Queue(string exchange)
        {
            return _queues.GetOrAdd(exchange, _ => Channel.CreateUnbounded<string>());
        }
    }

    internal sealed class BusPublisher<T> : IBusPublisher<T>
    {
        private readonly Channel<string> _queue;

        public BusPublisher(Channel<string> queue)
        {
            _queue = queue;
        }

        public async Task Publish(T message, CancellationToken cancellationToken = default)
        {
            await _queue.Writer.WriteAsync(JsonSerializer.Serialize(message), cancellationToken);
        }
    }

    /// <summary>
    /// Takes the queued bodies one after another, as the consumer's own message type, and hands
    /// each to a consumer resolved from a new scope.
    /// </summary>
    internal sealed class BusConsumer<TConsumer, TMessage> : BackgroundService
        where TConsumer : class, IBusConsumer<TMessage>
    {
        private readonly Channel<string> _queue;
        private readonly IServiceScopeFactory _scopes;
        private readonly ILogger _logger;

        public BusConsumer(Channel<string> queue, IServiceScopeFactory scopes, ILogger logger)
        {
            _queue = queue;
            _scopes = scopes;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await foreach (var body in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                using var scope = _scopes.CreateScope();
                var message = JsonSerializer.Deserialize<TMessage>(body)!;
                var result = await scope.ServiceProvider.GetRequiredService<TConsumer>().Consume(message);
                if (result == BusConsumingResult.MoveToErrorQueue)
                    _logger.LogError("Moved to the error queue: {Body}", body);
            }
        }
    }
}
