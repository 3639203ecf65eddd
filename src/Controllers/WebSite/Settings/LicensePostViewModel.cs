/*
 * Carries the license choice posted from the settings page as the JSON body of
 * LicenseController.Post. The controller turns it into the single stored licensing string:
 * "trial", a trimmed name and key joined by a newline, or an empty string that clears the license.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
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
using System.Xml.Serialization;
using Autofac;
using Oblatix.ManicTime.Server.Handlers;
using Oblatix.ManicTime.Server.Handlers.WebSite;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Server.Timelines.Legacy;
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
    public class LicensePostViewModel
    {
        /// <summary>
        /// Compared ordinally with "license" and "trial"; any other value, including different
        /// casing, makes Post store an empty license.
        /// </summary>
        public string LicenseType { get; set; }
        /// <summary>
        /// Used only when LicenseType is "license" and both this and LicenseKey are non-blank; it
        /// is trimmed and becomes the first line of the stored string.
        /// </summary>
        public string LicenseName { get; set; }
        /// <summary>
        /// Trimmed and stored as the second line, after the name and a newline.
        /// </summary>
        public string LicenseKey { get; set; }
    }
}
