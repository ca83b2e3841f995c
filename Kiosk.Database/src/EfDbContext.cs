/*
 * EF6 context over the kiosk's SQLite database of settings, sales, content, messages and other
 * records. Each new context gets a fresh SQLiteConnection from OpenConnection, which, the first
 * time a connection string is used in the process, creates the database folder and runs the schema
 * script embedded in the assembly if the file has no tables. EF's own initializer is off, so that
 * script is the only place tables come from. SQLiteDbConfiguration, named by the attribute,
 * supplies the provider registrations EF6 needs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using NLog;

namespace Kiosk.Database
{
    [DbConfigurationType(typeof(SQLiteDbConfiguration))]
    public class EfDbContext : DbContext
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Connection strings already checked in this process, guarded by a lock so contexts built
        /// on several threads check each database once; a new ConnectionString value is checked by
        /// the next context.
        /// </summary>
        private static readonly HashSet<string> checkedDatabases = new HashSet<string>();

        /// <summary>
        /// The "EfDbContext" connection string of the program's config file, else the SQLite file
        /// Database/VEKioskDB.sqlite beside the program.
        /// </summary>
        public static string ConnectionString { get; set; } =
            ConfigurationManager.ConnectionStrings["EfDbContext"]?.ConnectionString
            ?? $"Data Source={Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "VEKioskDB.sqlite")}";

        static EfDbContext()
        {
            // A null initializer stops EF from creating or checking the schema, so a table for a
            // new entity must come from the embedded script.
            System.Data.Entity.Database.SetInitializer<EfDbContext>(null);
        }

        /// <summary>
        /// true hands the connection to the context, which disposes it along with itself.
        /// </summary>
        public EfDbContext() : base(OpenConnection(), true)
        {
            // Entities are plain objects with no proxies; navigation properties such as
            // Sale.SaleItems and Advertisement.DataFile are filled only by Include or by loading
            // the related rows in the same context.
            Configuration.ProxyCreationEnabled = false;
            Configuration.LazyLoadingEnabled = false;
        }

        public DbSet<Setting> Settings { get; set; }
        public DbSet<Transaction> Transactions { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<Sale> Sales { get; set; }
        public DbSet<SaleItem> SaleItems { get; set; }
        public DbSet<Reload> Reloads { get; set; }
        public DbSet<Bill> Bills { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Advertisement> Advertisements { get; set; }
        public DbSet<Displayogram> Displayograms { get; set; }
        public DbSet<DisplayogramSelection> DisplayogramSelections { get; set; }
        public DbSet<Balance> Balances { get; set; }
        public DbSet<Fingerprint> Fingerprints { get; set; }
        public DbSet<LanguageString> LanguageStrings { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Setting is keyed by Name and LanguageString by Language plus Key, so each language
            // has one text per key.
            modelBuilder.Entity<Setting>().HasKey(x => x.Name);
            modelBuilder.Entity<LanguageString>().HasKey(x => new { x.Language, x.Key });
            // DataFileGuid is a nullable string, so an advertisement may have no file, and many
            // advertisements may share one.
            modelBuilder.Entity<Advertisement>().HasOptional(x => x.DataFile).WithMany().HasForeignKey(x => x.DataFileGuid);
            // Sale items and displayogram selections need a parent; SaleId and DisplayogramId are
            // their foreign keys.
            modelBuilder.Entity<Sale>().HasMany(x => x.SaleItems).WithRequired().HasForeignKey(x => x.SaleId);
            modelBuilder.Entity<Displayogram>().HasMany(x => x.Selections).WithRequired().HasForeignKey(x => x.DisplayogramId);
        }

        /// <summary>
        /// Deletes the content downloaded from the back office (products, advertisements, their
        /// files and displayograms), so the next data sync loads it again.
        /// </summary>
        public void ClearContent()
        {
            // Tables are emptied child before parent. Raw SQL bypasses the change tracker, so
            // entities this context already holds are not touched; settings, sales, bills,
            // balances and messages stay.
            Database.ExecuteSqlCommand("DELETE FROM \"DisplayogramSelections\"; DELETE FROM \"Displayograms\"; DELETE FROM \"Advertisements\"; DELETE FROM \"DataFiles\"; DELETE FROM \"Products\";");
        }

        /// <summary>
        /// Opens the database, creating its folder, and applies the schema script when the file has
        /// no tables yet.
        /// </summary>
        private static DbConnection OpenConnection()
        {
            SQLiteConnection connection = new SQLiteConnection(ConnectionString);
            lock (checkedDatabases)
            {
                if (!checkedDatabases.Contains(ConnectionString))
                {
                    // The Data Source value; GetFullPath resolves a relative path against the
                    // current directory.
                    string file = new SQLiteConnectionStringBuilder(ConnectionString).DataSource;
                    string folder = Path.GetDirectoryName(Path.GetFullPath(file));
                    // Open creates a missing database file but not a missing folder; an existing
                    // folder is left as it is.
                    Directory.CreateDirectory(folder);

                    connection.Open();
                    using (SQLiteCommand count = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'", connection))
                    {
                        // A file with any table at all is left untouched, even if some tables are
                        // missing.
                        if (Convert.ToInt64(count.ExecuteScalar()) == 0)
                        {
                            logger.Info($"Creating the database schema in {file}");
                            using (Stream stream = typeof(EfDbContext).Assembly.GetManifestResourceStream("Kiosk.Database.Schema.sql"))
                            using (StreamReader reader = new StreamReader(stream))
                            using (SQLiteCommand create = new SQLiteCommand(reader.ReadToEnd(), connection))
                            {
                                create.ExecuteNonQuery();
                            }
                        }
                    }
                    connection.Close();
                    // Marked only after the check succeeds; if the script throws, the exception
                    // leaves the lock and the next context tries again.
                    checkedDatabases.Add(ConnectionString);
                }
            }
            return connection;
        }
    }

    /// <summary>
    /// Registers the SQLite provider in code, so EF6 finds it under Mono as well as on Windows.
    /// </summary>
    public class SQLiteDbConfiguration : DbConfiguration
    {
        public SQLiteDbConfiguration()
        {
            // The EF6 provider services come from SQLiteProviderFactory and are registered under
            // both invariant names.
            DbProviderServices services = (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            SetProviderFactoryResolver(new SQLiteProviderFactoryResolver());
            AddDependencyResolver(new SingletonDependencyResolver<IProviderInvariantName>(new SQLiteInvariantName(), SQLiteFactory.Instance));
        }

        private class SQLiteProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                // SQLite connections map straight to SQLiteFactory; any other connection falls
                // back to DbProviderFactories.
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }

        private class SQLiteInvariantName : IProviderInvariantName
        {
            public string Name => "System.Data.SQLite";
        }
    }
}
