using Autofac;

namespace Shared.Storage.SQLite.Windows
{
    /// <summary>
    /// Registers SQLite storage services
    /// </summary>
    public class SQLiteWindowsStorageModule : Module
    {
        /// <summary>
        /// Loads the module into the Autofac ContainerBuilder. Registered components will be made available to all nested containers created from the builder.
        /// </summary>
        /// <param name="builder">The builder through which components can be registered.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // SingleInstance makes every resolve of ISQLiteDatabaseProvider, including from nested
            // scopes, share one WindowsSQLiteDatabaseProvider.
            builder.RegisterType<WindowsSQLiteDatabaseProvider>().As<ISQLiteDatabaseProvider>().SingleInstance();
        }
    }
}
