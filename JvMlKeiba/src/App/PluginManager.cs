/*
 * Looks in two plugin roots for folders with a manifest.json, reads each manifest, loads the named
 * assembly, creates the entry type and initializes it with its own PluginHost. Every plugin that
 * is not skipped, including failed ones with their error text, goes into one static list that
 * DisposeAll later walks. Dependency lookup is process-wide: each loaded plugin's folder is added
 * to one shared list searched by a single AssemblyResolve handler.
 */
using System.Reflection;
using System.Text.Json;
using JvMlKeiba.Plugin;

namespace JvMlKeiba.App;

/// <summary>拡張機能の manifest.json の中身です。</summary>
internal sealed class PluginManifest
{
	public int Contract { get; set; }
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string Version { get; set; } = "";
	public string Assembly { get; set; } = "";
	public string Entry { get; set; } = "";
}

/// <summary>読み込んだ拡張機能。失敗した分は表に出して本体は動かし続けます。</summary>
internal sealed class LoadedPlugin
{
	public PluginManifest Manifest = null!;
	public string Dir = "";
	public IPlugin? Instance;
	public string? Error;
}

/// <summary>
/// 拡張機能の探し上げ・読み込み・全部のかたづけです。
/// 場所は 2 か所: %LOCALAPPDATA%\JvMlKeiba\plugins と、本体が入る場所の plugins。
/// 拡張機能は入れ物を持つので、配り物の dll はコピーせず、入れた場所から動かします。
/// </summary>
internal static class PluginManager
{
	/// <summary>
	/// Holds failed plugins as well as working ones; skipped duplicate ids are never added.
	/// </summary>
	private static readonly List<LoadedPlugin> _plugins = new();

	/// <summary>拡張機能の探し場所（上の分が優先 → 同じ id は 1 つだけ読みます）。</summary>
	public static IEnumerable<string> PluginRoots => new[]
	{
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JvMlKeiba", "plugins"),
		Path.Combine(AppContext.BaseDirectory, "plugins"),
	};

	/// <summary>2 か所から読む（同じ id は先に見つけた方）。失敗した分は表に出して本体は動かし続けます。</summary>
	public static void LoadAll(FormMain main)
	{
		// Ids are compared ignoring case, so "Foo" and "foo" count as the same plugin.
		var loadedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var root in PluginRoots.Where(Directory.Exists))
		{
			// Ordinal sorting keeps the load order the same on every run.
			foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
			{
				var manifestPath = Path.Combine(dir, "manifest.json");
				// Folders with no manifest are skipped and not listed at all.
				if (!File.Exists(manifestPath)) continue;

				var plugin = new LoadedPlugin { Dir = dir };
				try
				{
					// A manifest that deserializes to null, such as the JSON literal null, is
					// reported as a missing id.
					plugin.Manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(manifestPath),
						new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
						?? throw new InvalidOperationException("manifest.json に id がありません");
					if (plugin.Manifest.Id == "") throw new InvalidOperationException("manifest.json に id がありません");
					// The id is claimed before the contract check, so a later copy with the same
					// id is skipped even if this one fails.
					if (!loadedIds.Add(plugin.Manifest.Id)) continue; // 先に見つけた方が優先（同じ id は 1 つだけ）
					if (plugin.Manifest.Contract != PluginContract.Version)
						throw new InvalidOperationException($"約束ごとの版が違います（拡張機能 {plugin.Manifest.Contract}・本体 {PluginContract.Version}）");

					var asmPath = Path.Combine(dir, plugin.Manifest.Assembly);
					// Creating the context registers this assembly's folder for dependency lookup
					// before the assembly is loaded.
					var ctx = new PluginLoadContext(asmPath);
					var asm = ctx.LoadFromAssemblyPath(asmPath);
					// A wrong Entry name throws here, and a type that is not an IPlugin fails at
					// the cast; both are caught below.
					var type = asm.GetType(plugin.Manifest.Entry, throwOnError: true)!;
					plugin.Instance = (IPlugin)Activator.CreateInstance(type)!;
					plugin.Instance.Initialize(new PluginHost(main, plugin.Manifest.Id));
				}
				catch (Exception ex)
				{
					// The inner message is preferred, for example when Activator wraps an
					// exception thrown by the plugin's constructor.
					plugin.Error = ex.InnerException?.Message ?? ex.Message;
					// Clearing Instance keeps a plugin whose Initialize threw out of DisposeAll.
					plugin.Instance = null;
				}
				_plugins.Add(plugin);
			}
		}
	}

	public static void DisposeAll()
	{
		foreach (var plugin in _plugins)
		{
			if (plugin.Instance is IDisposable disposable)
			{
				try { disposable.Dispose(); } catch (Exception) { } // 閉じる途中の失敗は捨てる
			}
		}
	}

	public static List<LoadedPlugin> Plugins => _plugins;

	/// <summary>
	/// 拡張機能ごとの入れ物です。本体の約束ごと（JvMlKeiba.Plugin）と本体が読み込み済みの dll は共有し、
	/// それ以外の dll は拡張機能の入れ物から探して使います。
	/// （.NET Framework には AssemblyLoadContext がないので、Assembly.LoadFrom と AssemblyResolve で同じことをします。）
	/// </summary>
	private sealed class PluginLoadContext
	{
		/// <summary>
		/// Shared by every context and locked, because resolve events can arrive on any thread.
		/// </summary>
		private static readonly List<string> _dirs = new();

		/// <summary>
		/// The static constructor runs once, so only one handler is registered however many plugins
		/// load.
		/// </summary>
		static PluginLoadContext() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) => Load(new AssemblyName(e.Name));

		public PluginLoadContext(string mainAssemblyPath)
		{
			lock (_dirs) _dirs.Add(Path.GetDirectoryName(mainAssemblyPath)!);
		}

		public Assembly LoadFromAssemblyPath(string path) => Assembly.LoadFrom(path);

		private static Assembly? Load(AssemblyName name)
		{
			// Any loaded assembly with the same simple name is returned whatever its version,
			// which is how the contract and host assemblies are shared.
			var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
			if (loaded != null) return loaded; // 約束ごと・本体と共有
			string? path;
			// Folders are searched in registration order, so the first plugin folder that holds
			// the dll supplies it to every plugin; null lets the runtime report the failure.
			lock (_dirs) path = _dirs.Select(d => Path.Combine(d, name.Name + ".dll")).FirstOrDefault(File.Exists);
			return path == null ? null : Assembly.LoadFrom(path);
		}
	}
}
