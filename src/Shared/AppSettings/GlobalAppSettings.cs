using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings
{
  /// <summary>
  /// Reads settings merged over scopes and hands out updaters for one scope at a time.
  /// </summary>
  [Service(typeof(GlobalAppSettings))]
  public class GlobalAppSettings
  {
    private readonly AsyncLockWithKey _scopeLocks = new(false);
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;
    private readonly ISettingsScopesAccessor _scopesAccessor;

    public GlobalAppSettings(IDbContextFactory<ServerDbContext> contextFactory, ISettingsScopesAccessor scopesAccessor)
    {
      _contextFactory = contextFactory;
      _scopesAccessor = scopesAccessor;
    }

    /// <summary>
    /// Merges the documents of the scopes in order, later scopes over earlier ones. Without scopes
    /// it takes the current request's scopes, unless useRequestScopes is false, and else the global
    /// scope.
    /// </summary>
    public AppSettingsSnapshot GetSnapshot(SettingsScope[] scopes = null, bool useRequestScopes = true)
    {
      scopes ??= (useRequestScopes ? _scopesAccessor.Scopes : null) ?? SettingsScope.GlobalScopes;
      using var context = _contextFactory.CreateDbContext();
      var merged = new JObject();
      foreach (var scope in scopes)
        merged.Merge(Load(context, scope), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
      return new AppSettingsSnapshot(merged);
    }

    /// <summary>
    /// An updater for the current request's most specific scope.
    /// </summary>
    public Task<AppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
    {
      return GetUpdaterAsync(_scopesAccessor.Scopes ?? SettingsScope.GlobalScopes, null, cancellationToken);
    }

    public Task<AppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
    {
      return GetUpdaterAsync(SettingsScope.GlobalScopes, null, cancellationToken);
    }

    /// <summary>
    /// An updater for the last of the scopes. Updaters of one scope run one at a time; lockTimeout
    /// bounds the wait for the one before (null waits as long as it takes).
    /// </summary>
    public async Task<AppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, TimeSpan? lockTimeout, CancellationToken cancellationToken)
    {
      var scope = scopes.Last();
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      if (lockTimeout != null)
        timeout.CancelAfter(lockTimeout.Value);
      var scopeLock = await _scopeLocks.LockAsync(scope.Type + "/" + scope.Id, timeout.Token).ConfigureAwait(false);
      try
      {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return new AppSettingsUpdater(Load(context, scope), (document, token) => SaveAsync(scope, document, token), scopeLock);
      }
      catch
      {
        scopeLock.Dispose();
        throw;
      }
    }

    private static JObject Load(ServerDbContext context, SettingsScope scope)
    {
      var json = context.AppSettings.AsNoTracking().SingleOrDefault(s => s.ScopeType == scope.Type && s.ScopeId == scope.Id)?.Json;
      return json == null ? new JObject() : JObject.Parse(json);
    }

    private async Task SaveAsync(SettingsScope scope, JObject document, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      var setting = await context.AppSettings.SingleOrDefaultAsync(s => s.ScopeType == scope.Type && s.ScopeId == scope.Id, cancellationToken);
      if (setting == null)
        context.AppSettings.Add(setting = new AppSetting { ScopeType = scope.Type, ScopeId = scope.Id });
      setting.Json = document.ToString(Newtonsoft.Json.Formatting.None);
      await context.SaveChangesAsync(cancellationToken);
    }
  }

  /// <summary>
  /// Reads a settings document by dotted path, such as "multitenancy.enabled".
  /// </summary>
  public abstract class AppSettingsReader
  {
    protected AppSettingsReader(JObject document)
    {
      Document = document;
    }

    protected JObject Document { get; }

    /// <summary>
    /// The value at the path, or the type's default when there is none.
    /// </summary>
    public T Get<T>(string path)
    {
      var token = Document.SelectToken(path);
      return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }
  }

  public class AppSettingsSnapshot : AppSettingsReader
  {
    public AppSettingsSnapshot(JObject document) : base(document)
    {
    }
  }

  /// <summary>
  /// Changes one scope's document; CommitAsync stores it, and disposing without a commit drops the
  /// changes.
  /// </summary>
  public sealed class AppSettingsUpdater : AppSettingsReader, IDisposable
  {
    private readonly Func<JObject, CancellationToken, Task> _save;
    private readonly IDisposable _scopeLock;

    public AppSettingsUpdater(JObject document, Func<JObject, CancellationToken, Task> save, IDisposable scopeLock) : base(document)
    {
      _save = save;
      _scopeLock = scopeLock;
    }

    public void Set(string rootKey, object value)
    {
      Document[rootKey] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    public void Delete(string rootKey)
    {
      Document.Remove(rootKey);
    }

    public string[] GetAllRootKeys()
    {
      return Document.Properties().Select(p => p.Name).ToArray();
    }

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
      return _save(Document, cancellationToken);
    }

    public void Dispose()
    {
      _scopeLock.Dispose();
    }
  }
}
