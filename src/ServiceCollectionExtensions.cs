/*
 * Registers the job infrastructure. WithApiJobs adds the locker and the runner, and then each
 * AddJob call wires one job type's handler, starter, publisher and consumer. Each job reads its
 * bus settings from its named configuration section.
 */
using Core.RabbitMqTransport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Job
{
    
    public static class ServiceCollectionExtensions
    {
        public static JobBuilder WithApiJobs(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddTransient<JobLocker>();
            services.AddTransient<IJobRun, JobRun>();

            return new JobBuilder(services, configuration);
        }
    }

    public class JobBuilder
    {
        private readonly IServiceCollection _services;
        private readonly IConfiguration _configuration;

        public JobBuilder(IServiceCollection services, IConfiguration configuration)
        {
            _services = services;
            _configuration = configuration;
        }

        public JobBuilder AddJob<T, TH>(string configurationSection)
            where T : IJob
            where TH : class, IJobHandler<T>
        {
            _services.AddTransient<TH>();
            _services.AddTransient<IJobStart<T>, JobStart<T>>();
                
            // Example: section Jobs:Report yields publisher settings at Jobs:Report:publisher and
            // consumer settings at Jobs:Report:consumer.
            _services.AddBusPublisher<JobStartMessage<T>>(
                _configuration.GetSection(configurationSection + ":publisher"));

            _services.AddBusConsumer<JobStartEventConsumer<T, TH>, JobStartEvent<T>>(
                _configuration.GetSection(configurationSection + ":consumer"));
            
            // Returns the builder so AddJob calls can be chained.
            return this;
        }
    }
}
