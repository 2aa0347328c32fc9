using Autofac;

namespace Shared.Storage.Databases
{
    public interface IDatabaseServiceProvider
    {
        /// <summary>
        /// Registers one database's services in the Autofac container.
        /// </summary>
        void RegisterServices(ContainerBuilder builder);
    }
}
