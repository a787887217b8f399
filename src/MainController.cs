/*
 * Drives service startup and shutdown. Start loads service.config, builds the container and
 * schedules a one-off job that checks the database and then registers integrations; any exception
 * in these steps makes Start return false. Each enabled integration is upserted and gets a polling
 * job named by its config Id. Stop blocks until running jobs finish, then disposes the container,
 * so it belongs after a successful Start.
 */
using Autofac;
using FluentScheduler;
using LorraVex.Entities;
using LorraVex.TapIntegration.Config;
using LorraVex.TapIntegration;
using Serilog;
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace LorraVex
{
    class MainController
    {
        /// <summary>
        /// Delay before retrying RegisterIntegrations after a transient database error.
        /// </summary>
        private const int RetryTimeoutSeconds = 30;
        /// <summary>
        /// Seconds between polls of each integration.
        /// </summary>
        private const int PollInterval = 5;

        // Tap integration hardcoded version, must be bumped and adjusted for
        // database changes. Database registration asserts correct version, integration is not run otherwise
        private const int SupportedTapIntegrationVersion = 1;

        private ServiceConfig config;

        /// <summary>
        /// The folder name is appended with a backslash, so the result is a Windows-style path.
        /// </summary>
        public static string AppDataPath() { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MplusTapService"; }

        public bool Start()
        {
            try
            {
                LoadConfig();
                BootStrapper.Start(config);

                Registry registry = new Registry();
                // Jobs in this registry do not start a new run while their previous run is still
                // executing.
                registry.NonReentrantAsDefault();

                // First thing to do is open db connection to see if it works
                registry.Schedule(() => RegisterIntegrations()).ToRunNow();

                // The ToRunNow job fires once the manager starts, so the database check happens on
                // a scheduler thread and not inside Start.
                JobManager.Initialize(registry);
                JobManager.Start();

                var MyVersion = Assembly.GetEntryAssembly().GetName().Version;
                Log.Error($"TapService version {MyVersion}");
                Log.Information($"Job manager started");
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Unexpected error during startup: " + ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Waiting for jobs first keeps them from resolving a QContext from a disposed container.
        /// </summary>
        public void Stop()
        {
            JobManager.StopAndBlock();
            BootStrapper.Stop();
        }

        private void LoadConfig()
        {
            string filename = AppDataPath() + "\\service.config";
            config = ServiceConfig.LoadFromFile(filename);
        }

        private enum CheckDataseResult
        {
            Ok,
            InvalidDatabase,
            Error
        }

        /// <summary>
        /// Returns Ok only when TAPINTEGRATION_VERSION parses to exactly
        /// SupportedTapIntegrationVersion. A missing row, a non-numeric Waarde, or another number
        /// such as "2" gives InvalidDatabase. Any exception, for example a failed connection, gives
        /// Error so the caller can retry.
        /// </summary>
        private CheckDataseResult CheckDatabase(QContext db)
        {
            try
            {
                // The schema version is read only to be logged; it does not affect the result.
                Eigenschappen schemaVersion = db.Eigenschappen.Find("Q_SCHEMA_VERSIE");
                Eigenschappen tapIntegrationVersion = db.Eigenschappen.Find("TAPINTEGRATION_VERSION");

                Log.Information($"Database scheme version {schemaVersion?.Waarde} tap integration {tapIntegrationVersion?.Waarde}");
                if (tapIntegrationVersion == null)
                {
                    Log.Error("Database has no tap integration version, probably because it has an old schema");
                    return CheckDataseResult.InvalidDatabase;
                }

                int tapVer;
                if (Int32.TryParse(tapIntegrationVersion.Waarde, out tapVer))
                {
                    if (tapVer != SupportedTapIntegrationVersion)
                    {
                        Log.Error($"Need tap integration version {SupportedTapIntegrationVersion}");
                        return CheckDataseResult.InvalidDatabase;
                    }
                }
                else
                {
                    Log.Error($"Database has invalid tapintegration version");
                    return CheckDataseResult.InvalidDatabase;
                }

                return CheckDataseResult.Ok;
            }
            catch(Exception ex)
            {
                Log.Error(ex, $"Error while checking database: {ex.ToString()}");
                return CheckDataseResult.Error;
            }
        }


        /// <summary>
        /// Runs as a scheduled job. It either reschedules itself, stops for good on an invalid
        /// database, or creates and registers every enabled integration from config.
        /// </summary>
        private void RegisterIntegrations()
        {
            using (var db = BootStrapper.Resolve<QContext>())
            {
                CheckDataseResult res = CheckDatabase(db);

                if (res == CheckDataseResult.Error)
                {
                    // Something wrong, try again
                    Log.Information($"Retry in {RetryTimeoutSeconds} seconds");
                    // Adds itself again as a one-off job 30 seconds later, and this repeats until
                    // the check returns Ok or InvalidDatabase.
                    JobManager.AddJob(() => RegisterIntegrations(), (s) => s.ToRunOnceIn(RetryTimeoutSeconds).Seconds());
                    return;
                }
                else if (res == CheckDataseResult.InvalidDatabase)
                {
                    // Database is permanently incorrect, don't try again
                    return;
                }

                // On InvalidDatabase no polling jobs exist, so the service keeps running but does
                // nothing.
                foreach (var cfg in config.TapIntegrations)
                {
                    if (cfg.Enabled)
                    {
                        ITapIntegration tapIntegration = cfg.CreateIntegration();
                        RegisterIntegration(db, tapIntegration);

                        // The job name must equal IntegrationId, because PollIntegrationJob looks
                        // up its own schedule by that id to pause it. Both come from cfg.Id
                        // through CreateIntegration.
                        JobManager.AddJob(new PollIntegrationJob(tapIntegration), (s) => s
                            .WithName(cfg.Id)
                            .NonReentrant()
                            .ToRunEvery(PollInterval)
                            .Seconds());

                        Log.Information("Job registered for integration " + cfg.Id + ", vendor " + tapIntegration.Vendor + ", protocol " + tapIntegration.Protocol);
                    }
                    else
                    {
                        Log.Information("Integration " + cfg.Id + " is disabled");
                    }
                }

            }
        }

        /// <summary>
        /// Upserts the integration row. A missing row is added with only its id, and Vendor and
        /// Protocol are always overwritten. State is left untouched, so an existing polling
        /// position survives restarts.
        /// </summary>
        private void RegisterIntegration(QContext db, ITapIntegration integration)
        {
            var existing = db.TapIntegration.Find(integration.IntegrationId);

            if (existing == null)
            {
                existing = new Entities.TapIntegration
                {
                    TapIntegrationId = integration.IntegrationId,
                };
                db.TapIntegration.Add(existing);
            }

            existing.Vendor = integration.Vendor;
            existing.Protocol = integration.Protocol;
            db.SaveChanges();
        }
    }
}
