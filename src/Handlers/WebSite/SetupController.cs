/*
 * Serves the web UI's setup endpoints, which read, check and produce the deployment settings file
 * for tracker clients. Every action first asserts the CreateSetup operation through the
 * authorizer. Get returns the current deployment content. CheckUser validates a client account
 * against either the server's own user database or a Windows domain. Post builds a new deployment
 * file, stores it in the global-scope settings and returns it as a JSON download. When the caller
 * does not ask to update the password, CheckUser and Post reuse the server password already held
 * in the stored deployment file.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.Handlers;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public SetupController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase)
        {
            _authorizer = authorizer;
            _userDatabase = userDatabase;
            _globalAppSettings = globalAppSettings;
        }
        
        [Authorize, HttpGet, Route("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            var deploymentFileContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            deploymentFileContent.AssertIfLocked(true);

            return deploymentFileContent;
        }
        
        [Authorize, HttpGet, Route("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            // A caller holding ModifyNotAllowed gets Success straight away, without the username
            // or password being looked at.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
                return ClientValidStatus.Success;

            try
            {
                // A null or empty username is Invalid before any settings or database lookup
                // happens.
                if (string.IsNullOrEmpty(clientUsername)) 
                    return ClientValidStatus.Invalid;

                var settings = _globalAppSettings.GetSnapshot();
                if (settings.AuthenticationType() == "ManicTime")
                {
                    // The username is lowercased before matching ManicTime-type users that are not
                    // marked deleted, so "Alice" and "alice" find the same record.
                    var userQuery = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey("ManicTime", clientUsername.ToLower());
                    var users = await _userDatabase.GetAsync(userQuery, cancellationToken);
                    // No match gives Invalid. One match with a null LockSecret gives Success, and
                    // matches that all have a LockSecret give Locked. If two unlocked users match,
                    // SingleOrDefault throws, and the catch below turns that into Invalid.
                    if (users.Length == 0) return ClientValidStatus.Invalid;
                    var user = users.SingleOrDefault(a => a.LockSecret == null);
                    return user != null ? ClientValidStatus.Success : ClientValidStatus.Locked;
                }

                var domainAndUsername = clientUsername.Split('\\');
                if (domainAndUsername.Length != 2)
                    return ClientValidStatus.Invalid;

                // When the password is not being updated, the password stored in the deployment
                // file is validated instead of the one passed in. It is null if the file has no
                // server section.
                if (!updateClientPassword)
                {
                    var deploymentFile = settings.GetDeploymentFile();
                    deploymentFile.AssertIfLocked();
                    clientPassword = deploymentFile?.Server?.Password;
                }
                
                // Credentials are validated against the domain named before the backslash, and any
                // directory failure ends in the catch.
                using var pc = new PrincipalContext(ContextType.Domain, domainAndUsername[0]);
                return pc.ValidateCredentials(domainAndUsername[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
            }
            catch (Exception e)
            {
                // Exceptions are logged and reported to the caller only as Invalid.
                ApplicationLog.WriteError(e);
                return ClientValidStatus.Invalid;
            }
        }
        
        [Authorize, HttpPost, Route("")]
        public async Task<object> Post([FromForm] SetupPostViewModel model)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup);

            var fileContent = new Setup.DeploymentFileDto();
            // A data folder is written only when the option is "custom" and a folder is given;
            // otherwise Paths stays unset.
            if (model.DataFolderOption == "custom")
            {
                if (!string.IsNullOrEmpty(model.DataFolder))
                {
                    fileContent.Paths = new PathsSettings {DataDir = model.DataFolder };
                }
            }

            // The server section is added only for a URL that is non-blank after trimming. Without
            // it, no username, token or password is written either.
            if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
            {
                var server = new SettingsServer();
                server.Url = model.ServerUrl.Trim();
                if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();

                        var userQuery = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey("ManicTime", server.Username.ToLower());
                        var users = await _userDatabase.GetAsync(userQuery);
                        // In ManicTime mode the file carries the single unlocked user's token
                        // rather than a password. An unknown or locked user leaves AccessToken
                        // null.
                        var user = users.SingleOrDefault(a => a.LockSecret == null);
                        server.AccessToken = user?.Token;
                    }
                }
                else if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    server.Username = model.ClientUsername.Trim();
                    if (!string.IsNullOrEmpty(server.Username))
                    {
                        // The password comes either from the form or from the currently stored
                        // deployment file, so an existing password survives a re-export.
                        if (model.UpdateClientPassword)
                        {
                            server.Password = model.ClientPassword;
                        }
                        else
                        {
                            var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
                            deploymentFile.AssertIfLocked();
                            server.Password = deploymentFile?.Server?.Password;
                        }

                    }
                    else
                    {
                        server.Password = null;
                    }
                }

                fileContent.Server = server;
            }

            fileContent.AssertIfLocked();

            fileContent._override = "forbid";
            var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            // The new content takes effect only through CommitAsync, and the updater is disposed
            // afterwards.
            using (updater)
            {
                updater.SetDeploymentContent(fileContent);
                await updater.CommitAsync();
            }
            
            // The same content is returned as a download named ManicTimeTrackerSettings.json. It
            // is indented with camelCase names, and nulls are dropped, so unset sections such as
            // Paths or Server are left out.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
            Response.ContentType = MediaTypes.ApplicationJson;
            return Json(fileContent, new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }
    }
}
