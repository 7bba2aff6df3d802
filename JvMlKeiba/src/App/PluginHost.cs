/*
 * Gives one plugin its view of the main form, bound to that form and to the plugin's id, by
 * passing each call on to the form or its services and converting between domain values (race
 * codes, odds, comments) and the plain plugin types. Comment, mark and uma-check calls, and
 * NotifyDataChanged, go through OnUiThread, which first checks that data is open and then runs the
 * work on the form's thread. The JSON builders go through the form's RunForPlugin instead. The
 * race and entry lookups and SaveExternalOdds reach the services directly, with neither check nor
 * thread switch.
 */
using System.Drawing;
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Plugin;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>この版の IPluginHost。本体機能を呼ぶ唯一の場所。</summary>
internal sealed class PluginHost : IPluginHost
{
	private readonly FormMain _main;
	/// <summary>
	/// The manifest id this host was created for; it names the plugin's own data subfolder.
	/// </summary>
	private readonly string _id;

	public PluginHost(FormMain main, string id)
	{
		_main = main;
		_id = id;
	}

	public int ContractVersion => PluginContract.Version;

	public string PluginDataDir
	{
		get
		{
			// The folder is created on every read, so the plugin always gets a path that exists;
			// for id "abc" this is the store folder, then plugins, then abc.
			var dir = Path.Combine(_main.Store.Dir, "plugins", _id);
			Directory.CreateDirectory(dir);
			return dir;
		}
	}

	public void AddMenuItem(PluginMenu menu, string text, Action onClick)
		=> _main.AddPluginMenuItem(menu, text, onClick);

	public void ShowChild(Func<Form> create, string kind) => _main.ShowPluginChild(create, kind);

	public void FitChild(Form child, int width, int height) => _main.FitChild(child, width, height, true);

	public ToolStrip CreateToolBar(Control owner) => ToolBars.Create(owner);

	public Image? Icon(string name, int size)
	{
		// Drawing failures of these three kinds give no icon instead of an exception; other
		// exception types still reach the plugin.
		try { return VsIcons.Draw(name, size); }
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { return null; }
	}

	public void SetStatus(string text) => _main.SetStatusFromAnyThread(text);

	public IReadOnlyList<string> GetRaceDates(int count) => _main.Services.PluginData.GetRaceDates(count);

	/// <summary>
	/// Each race is flattened into the race code's separate parts plus the race name, so plugins
	/// never handle RaceCode itself.
	/// </summary>
	public IReadOnlyList<PluginRace> GetRaces(string raceDate)
		=> _main.Services.PluginData.GetRaces(raceDate).Select(r => new PluginRace(r.RaceCode.Value, r.RaceCode.RaceDate,
			r.RaceCode.Place.Code, r.RaceCode.Place.ToS(), r.RaceCode.Year, r.RaceCode.Kaiji, r.RaceCode.Nichiji,
			r.RaceCode.RaceNumber, r.RaceCode.Place.IsJra, r.RaceName)).ToList();

	/// <summary>
	/// An entry whose umaban has no value is reported with umaban 0.
	/// </summary>
	public IReadOnlyList<PluginEntry> GetEntries(string raceCode)
		=> _main.Services.PluginData.GetEntries(new RaceCode(raceCode))
			.Select(e => new PluginEntry(e.UmaCode, e.UmaName, e.Umaban.HasValue ? e.Umaban.ToI : 0)).ToList();

	/// <summary>
	/// Returns null when the lookup finds no earlier race.
	/// </summary>
	public string? FindPreviousRaceCode(string umaCode, string beforeDate)
		=> _main.Services.PluginData.FindPreviousRaceCode(umaCode, beforeDate)?.Value;

	public PluginComment GetComment(string raceCode, string umaCode)
		=> OnUiThread(() =>
		{
			// Null comment fields become "", so plugins never see null text.
			var c = _main.Services.PluginData.GetComment(new RaceCode(raceCode), umaCode);
			return new PluginComment
			{
				RaceCode = raceCode, UmaCode = umaCode,
				StableComment = c.StableComment ?? "", ResultComment = c.ResultComment ?? "",
				NextRaceComment = c.NextRaceComment ?? "", AdditionalComment = c.AdditionalComment ?? "",
				PersonalComment = c.PersonalComment ?? "",
			};
		});

	public void SaveComment(PluginComment comment)
		=> OnUiThread(() =>
		{
			// The stored comment is reloaded and all five fields are overwritten, so a null field
			// in the plugin's object clears the stored text to "" instead of keeping it; returning
			// 0 only satisfies OnUiThread's Func<T>.
			var c = _main.Services.PluginData.GetComment(new RaceCode(comment.RaceCode), comment.UmaCode);
			c.StableComment = comment.StableComment ?? "";
			c.ResultComment = comment.ResultComment ?? "";
			c.NextRaceComment = comment.NextRaceComment ?? "";
			c.AdditionalComment = comment.AdditionalComment ?? "";
			c.PersonalComment = comment.PersonalComment ?? "";
			_main.Services.PluginData.SaveComment(c);
			return 0;
		});

	public void SaveExternalOdds(string raceCode, string source, string kind, DateTime? announcedAt, IReadOnlyList<PluginOddsEntry> entries)
	{
		var odds = new ExternalOdds
		{
			RaceCode = new RaceCode(raceCode), Source = source ?? "", Kind = kind ?? "",
			FetchedAt = DateTime.Now, AnnouncedAt = announcedAt,
			Entries = entries.Where(e => e.Umaban > 0 && e.Odds > 0)
				.Select(e => new ExternalOddsEntry
				{
					Umaban = e.Umaban, Odds = Odds.FromDouble(e.Odds),
					Ninki = new Ninki(e.Ninki > 0 ? e.Ninki.ToString(CultureInfo.InvariantCulture) : ""),
				}).ToList(),
		};
		// CompleteNinki runs on the filtered rows before saving; FetchedAt is local time.
		odds.CompleteNinki();
		_main.Services.PluginData.SaveExternalOdds(odds);
	}

	public void NotifyDataChanged()
		=> OnUiThread(() => { _main.NotifyComputedChanged(); return 0; });

	public IReadOnlyDictionary<string, string> GetUmaMarks(string raceCode)
		=> OnUiThread(() => _main.Services.PluginData.GetUmaMarks(new RaceCode(raceCode)));

	public PluginUmaCheck GetUmaCheck(string umaCode)
		=> OnUiThread(() =>
		{
			var mark = _main.Services.PluginData.FindUmaCheck(umaCode);
			// When no check exists, only UmaCode is set (null becomes "") and Exists stays false.
			return mark == null
				? new PluginUmaCheck { UmaCode = umaCode ?? "" }
				: new PluginUmaCheck { UmaCode = mark.Code, UmaName = mark.Name ?? "", Comment = mark.Comment ?? "", Exists = true };
		});

	public void SaveUmaCheckComment(string umaCode, string umaName, string comment)
		=> OnUiThread(() => { _main.Services.PluginData.SaveUmaCheckComment(umaCode, umaName, comment); return 0; });

	/// <summary>
	/// Throws InvalidOperationException when no data is open. When already on the form's thread,
	/// run executes inline; otherwise Invoke blocks the caller until it finishes.
	/// </summary>
	private T OnUiThread<T>(Func<T> run)
	{
		if (_main.Services == null) throw new InvalidOperationException("Jv ML Keiba のデータが開かれていません（アプリを起動して、データフォルダを開いてください）");
		if (!_main.InvokeRequired) return run();
		// A form disposed during shutdown becomes an InvalidOperationException, and a wrapped
		// exception is rethrown as its inner one with its original stack; the trailing throw is
		// never reached.
		try { return (T)_main.Invoke(run); }
		catch (ObjectDisposedException) { throw new InvalidOperationException("Jv ML Keiba を閉じているところです"); }
		catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; } // Mono の Invoke は例外を包む（.NET Framework は中の例外のまま返す）
	}

	/// <summary>
	/// Each builder gets the services through RunForPlugin; a null model is passed as "".
	/// </summary>
	public string BuildRaceListJson(string raceDate) => _main.RunForPlugin(s => s.RaceReading.BuildRaceListJson(raceDate));
	public string BuildDenmaJson(string raceCode, int pastRaces) => _main.RunForPlugin(s => s.RaceReading.BuildDenmaJson(new RaceCode(raceCode), pastRaces));
	public string BuildBreakdownJson(string raceCode, string model, int topFactors, int topFeatures) => _main.RunForPlugin(s => s.RaceReading.BuildBreakdownJson(new RaceCode(raceCode), model ?? "", topFactors, topFeatures));
	public string BuildOddsJson(string raceCode) => _main.RunForPlugin(s => s.RaceReading.BuildOddsJson(new RaceCode(raceCode)));
	public string BuildResultJson(string raceCode) => _main.RunForPlugin(s => s.RaceReading.BuildResultJson(new RaceCode(raceCode)));
}
