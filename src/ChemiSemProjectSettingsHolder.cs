/*
 * Caches this plugin's settings for the currently open project and keeps that cache in step with
 * project switches. The constructor subscribes to the application's project-changing event, which
 * drops the cache, and to its project-changed event, which reloads it. Every read of
 * ProjectSettings also compares the current project guid with the cached one and reloads on a
 * mismatch. Each property change on the cached settings is written back through the configuration
 * provider and re-raised as ProjectSettingsChanged with the property name. Replacing the cached
 * instance raises the same event with "ProjectSettings".
 */
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ChemiSemProjectSettingsHolder
    {
        private readonly IApplicationService applicationService;
        private readonly IConfigurationProvider configurationProvider;
        private ChemiSemProjectSettings projectSettings;
        /// <summary>
        /// Guid of the project whose settings are cached. Guid.Empty means no settings are loaded.
        /// </summary>
        private Guid projectGuid = Guid.Empty;

        public ChemiSemProjectSettingsHolder(IApplicationService applicationService, IConfigurationProvider configurationProvider)
        {
            this.applicationService = applicationService;
            this.configurationProvider = configurationProvider;

            applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
        }

        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            // release project specific settings
            SetProjectSettings(null, Guid.Empty);
        }

        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            UpdateProjectSettings();
        }

        public ChemiSemProjectSettings ProjectSettings
        {
            get
            {
                UpdateProjectSettings();
                return projectSettings;
            }
        }

        private void UpdateProjectSettings()
        {
            var currentProjectGuid = applicationService.CurrentProject != null ? applicationService.CurrentProject.Guid : Guid.Empty;
            // Reload only when the project differs from the cached one, so repeated reads of
            // ProjectSettings don't query the configuration provider each time.
            if (currentProjectGuid != projectGuid)
            {
                if (currentProjectGuid != Guid.Empty)
                {
                    var storedSettings = configurationProvider.GetProjectData<ChemiSemProjectSettings>(PluginGuidsHolder.Guid);
                    // If nothing is stored for this project yet, start from default settings. They
                    // are first written back when one of their properties changes.
                    if (storedSettings == null)
                    {
                        storedSettings = new ChemiSemProjectSettings();
                    }
                    SetProjectSettings(storedSettings, currentProjectGuid);
                }
                else
                {
                    // No project is open, so clear the cache. This still raises
                    // ProjectSettingsChanged.
                    SetProjectSettings(null, Guid.Empty);
                }
            }
        }

        private void SetProjectSettings(ChemiSemProjectSettings newProjectSettings, Guid newProjectGuid)
        {
            // Unsubscribe from the replaced instance so it can no longer trigger writes or events
            // for a project that is no longer current.
            if (projectSettings != null)
            {
                projectSettings.PropertyChanged -= ProjectSettings_PropertyChanged;
            }
            projectSettings = newProjectSettings;
            projectGuid = newProjectGuid;
            if (projectSettings != null)
            {
                projectSettings.PropertyChanged += ProjectSettings_PropertyChanged;
            }
            ProjectSettingsChanged?.Invoke(this, "ProjectSettings");
        }

        private void ProjectSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This goes through the ProjectSettings getter, which rechecks the current project
            // before the settings are stored under the plugin guid.
            configurationProvider.StoreProjectData(PluginGuidsHolder.Guid, ProjectSettings);

            // Report change
            ProjectSettingsChanged?.Invoke(this, e.PropertyName);
        }

        public event EventHandler<string> ProjectSettingsChanged;
    }
}
