/*
 * Sets up and registers a plugin that keeps a custom-title rules file in place and switches
 * jump-list recent-file lookup on or off from app settings. The configurator builds one jump-list
 * retriever and one custom-title retriever and registers them as singletons, so the plugin
 * constructor receives those same instances. On construction the plugin first moves a rules file
 * from the data directory to the retriever's local rules path, then applies the current setting,
 * then writes default rules if no file exists, and finally subscribes to setting changes.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver customTitleRetreiver;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly IDisposable settingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            this.customTitleRetreiver = customTitleRetreiver;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            var snapshot = appSettings.GetSnapshot();
            // The old rules file lives in the data directory; migrating it before the default is
            // written keeps any user rules it holds.
            MigrateLocalRules(Path.Combine(snapshot.DataDir(), "custom-title.customrules"), this.customTitleRetreiver.GetLocalRulesFilePath());
            LoadSettings(snapshot);
            RecreateLocalRulesIfNeeded(this.customTitleRetreiver.GetLocalRulesFilePath());
            // Later setting changes rerun LoadSettings; the subscription is released in Dispose.
            settingsSubscription = appSettings.SafeSubscribe(LoadSettings);
        }

        private void LoadSettings(IGlobalAppSettingsSnapshot snapshot)
        {
            // A missing setting comes back as null and is treated as disabled.
            var isEnabled = snapshot.Get<bool?>(ManicTime.Shared.Client.ClientSettings.Constants.SourceXMLKey);
            jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
        }

        /// <summary>
        /// If the old file holds only the default text, it is deleted. Otherwise it is moved when
        /// no local file exists, or it replaces a local file that holds only the default text. When
        /// both files hold custom rules, both are left as they are. Errors are logged and not
        /// rethrown, so construction goes on.
        /// </summary>
        private void MigrateLocalRules(string migratedPath, string localPath)
        {
            try
            {
                if (!File.Exists(migratedPath)) return;
                if (File.ReadAllText(migratedPath) == Resource.DefaultText)
                {
                    File.Delete(migratedPath);
                }
                else if (!File.Exists(localPath))
                {
                    EnsureParentPathExist(localPath);
                    File.Move(migratedPath, localPath);
                }
                else if (File.ReadAllText(localPath) == Resource.DefaultText)
                {
                    File.Delete(localPath);
                    File.Move(migratedPath, localPath);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Only a missing file is written; an existing file, even an empty one, is kept.
        /// </summary>
        private void RecreateLocalRulesIfNeeded(string localPath)
        {
            try
            {
                if (!File.Exists(localPath))
                {
                    EnsureParentPathExist(localPath);
                    File.WriteAllText(localPath, Resource.DefaultText);
                    ApplicationLog.WriteInfo("Recreated missing rules file: {0}", localPath);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private static void EnsureParentPathExist(string path)
        {
            var parent = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, so nothing is created in that case.
            if (parent != null && !Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }
        }

        public void Dispose()
        {
            settingsSubscription.Dispose();
            customTitleRetreiver.Dispose();
        }
    }

    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        /// <summary>
        /// The custom-title retriever is registered both as its own type and as IDocumentRetreiver,
        /// so both lookups return one shared object.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            var customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
            services.AddSingleton(customTitleRetreiver);
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(jumpListRecentFileRetriever);
        }
    }
}
