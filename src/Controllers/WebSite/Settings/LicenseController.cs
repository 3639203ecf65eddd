/*
 * Reads and writes the server-wide license choice for the settings UI. Get loads the stored
 * licensing string from the global settings snapshot, pushes it into LicenseConfiguration, and
 * turns it into a LicenseViewModel, calling Check to add the upgrade expiry date. Check asks the
 * license provider to validate a name and key pair. Post builds the same stored string from a
 * LicensePostViewModel and saves it two ways: first through LicenseConfiguration, then under the
 * "licensing" key of the global client settings. Every action first requires the EditSettings
 * permission.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Autofac;
using Oblatix.ManicTime.Server.Handlers.WebSite;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        public LicenseController(IServiceProvider serviceProvider, GlobalAppSettings globalAppSettings, IAuthorizer authorizer)
        {
            // Resolved with GetService rather than taken as a constructor parameter, so the
            // controller is built through the service provider even if no implementation is
            // registered.
            _infralutionLicenseProvider = serviceProvider.GetService<ILicenseProviderImplementation>();
            _globalAppSettings = globalAppSettings;
            _authorizer = authorizer;
        }

        [Authorize]
        [HttpGet]
        public async Task<LicenseViewModel> Get(CancellationToken cancellationToken)
        {
            // Without EditSettings the caller gets an empty (null) body rather than a failure
            // status.
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
            {
                return null;
            }

            // The snapshot's client settings are deserialized on each request, so a license saved
            // by Post is seen on the next Get.
            LicensingSettings licensingSettings = _globalAppSettings.GetSnapshot(null, false).GetClientSettings().DeserializeSettings().Licensing;
            LicenseConfiguration.ApplyLicenseSettings(licensingSettings);

            // The stored string is either the literal "trial", or "name\nkey"; for example "Team
            // A\nK1" yields LicenseName "Team A" and LicenseKey "K1".
            if (string.Equals(licensingSettings?.License, "trial", StringComparison.Ordinal))
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                };
            }
            if (!string.IsNullOrWhiteSpace(licensingSettings?.License))
            {
                LicenseViewModel licenseViewModel = new LicenseViewModel
                {
                    LicenseType = "license",
                    LicenseName = licensingSettings.License.Split('\n')[0],
                    LicenseKey = licensingSettings.License.Split('\n')[1],
                };

                // Reuses the Check action directly, so authorization is checked again and the
                // halves are trimmed there.
                var result = await Check(licensingSettings.License.Split('\n')[0], licensingSettings.License.Split('\n')[1], cancellationToken);
                // Check's ExpirationDate is shown as the free upgrade date only when the key
                // validated; an invalid key still returns name and key with a null date.
                if (string.IsNullOrEmpty(result.ErrorMessage))
                {
                    licenseViewModel.FreeUpgradeExpirationDate = result.FreeUpgradeExpirationDate;
                }
                return licenseViewModel;
            }

            // An empty or whitespace-only stored license, which Post writes when neither type
            // applies, reports no license at all.
            return null;
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public async Task<LicenseCheckResult> Check(string licenseName, string licenseKey, CancellationToken cancellationToken)
        {
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
            {
                return LicenseCheckResult.Null;
            }
            // Trimming guards against stray spaces or a trailing carriage return around each half;
            // null inputs stay null.
            var result = _infralutionLicenseProvider.CheckLicenseKey(licenseName?.Trim(), licenseKey?.Trim());
            return result.Success
                ? new LicenseCheckResult(null, result.ExpirationDate)
                : LicenseCheckResult.InvalidLicenseKey;
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel licenseViewModel)
        {
            try
            {
                await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);

                // Stays empty unless the type is "license" with both fields filled or the type is
                // "trial"; any other type clears the stored license.
                string licensePost = "";
                if (string.Equals(licenseViewModel.LicenseType, "license", StringComparison.Ordinal))
                {
                    if ((!string.IsNullOrWhiteSpace(licenseViewModel.LicenseKey)) && (!string.IsNullOrWhiteSpace(licenseViewModel.LicenseName)))
                    {
                        // Same newline-joined layout that Get splits on index 0 and 1.
                        licensePost = licenseViewModel.LicenseName.Trim() + "\n" + licenseViewModel.LicenseKey.Trim();
                    }
                }
                else if (string.Equals(licenseViewModel.LicenseType, "trial", StringComparison.Ordinal))
                {
                    licensePost = "trial";
                }

                var licensingSettings = new LicensingSettings
                {
                    License = licensePost,
                };

                // Runs before the global settings are committed.
                LicenseConfiguration.SaveLicenseSettings(licensingSettings);

                using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
                {
                    var clientSettings = updater.GetClientSettings();
                    // Wraps the current content so only the "licensing" entry is replaced and
                    // other client settings are kept.
                    var dynamicSettings = new DynamicSettings(clientSettings.Content);
                    dynamicSettings = dynamicSettings.Update("licensing", licensingSettings);
                    // Keeps the existing Enabled flag while swapping in the re-serialized content.
                    updater.SetClientSettings(new ClientSettings(dynamicSettings.Serialize(), clientSettings.Enabled));
                    await updater.CommitAsync(CancellationToken.None);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// May be null when no provider is registered; Check calls it directly.
        /// </summary>
        private readonly ILicenseProviderImplementation _infralutionLicenseProvider;
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
    }
}
