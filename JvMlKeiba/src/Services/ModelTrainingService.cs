/*
 * Manages the training side of the app through the file system, with no state cached between
 * calls: per-year training data under the data root's "training" folder, model generations in
 * timestamped folders, feature-set drafts and saved files, and runs of the external training
 * program. ExportYears writes the year files, and GetDataColumns reads the newest one; Prune uses
 * those columns to strip missing names from every feature set it loads. CreateJob turns a
 * FeatureSet into a TrainingJob, and Start saves that job and launches the program into a new
 * generation folder. GetGenerations later lists that folder through ReadGeneration and
 * ReadFeatureSet. Feature selection follows the same create, start and load pattern in its own
 * folder.
 */
namespace JvMlKeiba.Services;

using JvMlKeiba.Dto;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Store;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <remarks>
/// 学習は勝手に走らない。画像の抽出もそう。どちらも「直前に出馬表を取得した直後」に走れば
/// その日を含めて学習に使える四角を増やせるが、種類の違う重い処理なので一緒にしない、
/// 抽出はデータ更新の終わりに続けて走らせるだけ、学習はこの画面から自分で始める。
/// </remarks>
public sealed class ModelTrainingService
{
	/// <summary>
	/// Drafts and named feature-set files share these options, so either can be read back by the
	/// other's loader. IncludeFields also serializes public fields, and relaxed escaping keeps
	/// Japanese names unescaped in the text.
	/// </summary>
	private static readonly JsonSerializerOptions DraftOptions = new()
	{
		WriteIndented = true,                           // テキストの列がそのまま見える
		IncludeFields = true,                           // 特徴量の名をそのまま字に書く
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	private readonly TrainingDataService _trainingData;
	/// <summary>
	/// Used only to read ModelsDir, so GetGenerations can mark which generation predictions
	/// currently use.
	/// </summary>
	private readonly PredictionService _prediction;
	private readonly ModelLocation _location;
	/// <summary>
	/// The training data folder sits under this root, and it is also passed to the export runner.
	/// </summary>
	private readonly string _dataRoot;

	public ModelTrainingService(
		TrainingDataService trainingData, PredictionService prediction, ModelLocation location, string dataRoot)
	{
		_trainingData = trainingData;
		_prediction = prediction;
		_location = location;
		_dataRoot = dataRoot;
	}

	/// <summary>画像の抽出と特徴量の試験に同じ場所を使う手順を、二つの司令塔に残さない。</summary>
	public TrainingDataFolder DataFolder => new(Path.Combine(_dataRoot, "training"));

	/// <summary>
	/// Resolved under the application's base directory, not the data root.
	/// </summary>
	public static string TrainingProgramPath => Path.Combine(AppContext.BaseDirectory, "training", "JvMlKeiba.Training.exe");

	/// <summary>
	/// Checked on every read, so Start and StartSelection can throw before any job file is written
	/// if the executable is gone.
	/// </summary>
	public bool IsTrainingProgramAvailable => File.Exists(TrainingProgramPath);

	// ==========================================================================
	//  学習データ
	// ==========================================================================

	/// <summary>
	/// 年度ごとの形。特徴量の名よりも先にこれが決まっていないと、どの年を学習に使うかを
	/// 決められない。
	/// </summary>
	/// <remarks>
	/// 行数は全年分を合わせる処理ではなく、同じファイルをもう一度開くだけのものを使う。
	/// ファイルの枠とサイズでは足りない。行の長さがその年の競走によるので、バイト数と行数を
	/// どちらも出さないと「何行あるかわからない」と見えたまま場所だけが埋まる。
	/// </remarks>
	public List<TrainingDataYear> GetDataYears()
	{
		// DataFolder builds a new instance on each access, so it is read once here.
		var folder = DataFolder;
		var result = new List<TrainingDataYear>();
		foreach (var year in folder.Years())
		{
			var file = new FileInfo(folder.FileOf(year));

			long rows = 0;
			// Only InvalidDataException is caught: that year gets RowCount -1 and the rest of the
			// list still loads, while other exceptions propagate.
			try { using var reader = new TrainingDataReader(file.FullName); rows = reader.RowCount; }
			catch (InvalidDataException) { rows = -1; } // わかる年度は残す

			// Bytes and Written come from FileInfo, so they are filled even when the row count is
			// -1.
			result.Add(new TrainingDataYear
			{
				Year = year,
				RowCount = rows,
				Bytes = file.Length,
				Written = file.LastWriteTime,
			});
		}
		return result;
	}

	/// <summary>最新の年度のファイルにある特徴量の名。</summary>
	public IReadOnlyList<string> GetDataColumns()
	{
		var years = DataFolder.Years();
		if (years.Count == 0) return [];
		// Reads only the last entry that Years returns. An empty result means there is no data,
		// which Prune treats as "do not prune".
		using var reader = new TrainingDataReader(DataFolder.FileOf(years[^1]));
		return reader.Columns;
	}

	/// <summary>学習データにある特徴量のうち、モデルに使える名。</summary>
	public List<string> GetCandidateColumns() => [.. GetDataColumns().Where(FeatureCalculator.IsFeatureCandidate)];

	public TrainingDataResult ExportYears(int fromYear, int toYear, int parallelism, Action<string> progress, Func<bool> cancelled)
	{
		var folder = DataFolder;
		Directory.CreateDirectory(folder.Path);

		// The range is inclusive. For example, fromYear 2020 and toYear 2022 give three parts,
		// 20200101–20201231 through 20220101–20221231. toYear one below fromYear gives no parts,
		// and anything lower makes Enumerable.Range throw.
		var parts = Enumerable.Range(fromYear, toYear - fromYear + 1)
			.Select(y => new TrainingDataExportPart(
				Label: $"{y}年",
				From: $"{y}0101",
				To: $"{y}1231",
				File: folder.FileOf(y)))
			.ToList();

		// 抽出は並列（<see cref="TrainingDataExportRunner"/>）。
		var runner = new TrainingDataExportRunner(Environment.ProcessPath!, _dataRoot);
		// Zero or a negative parallelism falls back to the runner's default. The runner gets this
		// process's own executable path and the data root.
		return runner.Run(parts, parallelism > 0 ? parallelism : TrainingDataExportRunner.DefaultParallelism, progress, cancelled);
	}

	// ==========================================================================
	//  モデルの置き場所
	// ==========================================================================

	/// <summary>
	/// 世代の一覧。新しいものから。読めない枠は一覧の中で「読めない」と出す（<see cref="ModelGeneration.Note"/>）。
	/// 一覧に出ない枠と出る枠の理由がわからないままにしない。
	/// </summary>
	public List<ModelGeneration> GetGenerations()
	{
		var result = new List<ModelGeneration>();
		if (Directory.Exists(_location.GenerationsRoot))
		{
			// Folder names are yyyyMMddHHmmss timestamps, so descending ordinal order puts the
			// newest generation first.
			foreach (var dir in Directory.EnumerateDirectories(_location.GenerationsRoot).OrderByDescending(d => d, StringComparer.Ordinal))
			{
				var name = Path.GetFileName(dir);
				// Skips any folder whose name is not exactly 14 ASCII digits.
				if (name.Length != 14 || !name.All(char.IsAsciiDigit)) continue;
				if (!_location.Exists(name)) continue;

				result.Add(ReadGeneration(name, dir));
			}
		}
		// The bundled models are added last, under an empty name, and only when their models.json
		// exists.
		if (File.Exists(Path.Combine(_location.BundledDir, "models.json")))
			result.Add(ReadGeneration("", _location.BundledDir));

		// 今使っている世代は一覧の中でもわかるようにする。
		var current = _prediction.ModelsDir;
		foreach (var g in result)
		{
			// Full paths are compared case-insensitively, so a relative path or a different casing
			// of the same folder still matches.
			g.IsCurrent = string.Equals(Path.GetFullPath(g.Dir), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase);

			// 使っている特徴量のうち廃止されたものを知らせる。読めない世代は知らせない。
			try
			{
				// Deprecations are gathered across every model's features. If the feature set
				// cannot be read, the property is left as it was.
				g.DeprecatedFeatures = FeatureDeprecation.DeprecatedIn(
					ReadFeatureSet(g).Features.Values.SelectMany(f => f));
			}
			catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
		}
		return result;
	}

	private static ModelGeneration ReadGeneration(string name, string dir)
	{
		// An empty name is what marks the bundled models, here and in DeleteGeneration.
		var gen = new ModelGeneration { Name = name, Dir = dir, IsBundled = name == "" };

		// 学習した年月日（名の数字から）。同梱のモデルには中に年月日が無い
		// （書いていた時期の作り物では学習した日を今日と書いていた）
		if (DateTime.TryParseExact(name, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var created))
			gen.Created = created;

		// 何で学習したか
		try
		{
			using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "models.json")));
			// A missing "features" key gives an empty name, but a missing "models" key throws
			// KeyNotFoundException, which is caught below.
			gen.FeatureSetName = doc.RootElement.TryGetProperty("features", out var fs) ? fs.GetString() ?? "" : "";
			gen.ModelCount = doc.RootElement.GetProperty("models").GetArrayLength();

			var jobPath = Path.Combine(dir, "training.json");
			// training.json exists only for generations trained from this screen, and its note
			// becomes the generation's note.
			if (File.Exists(jobPath))
			{
				gen.Job = TrainingJob.Load(jobPath);
				gen.Note = gen.Job.Note;
			}

			var metricsPath = Path.Combine(dir, "metrics.json");
			if (File.Exists(metricsPath))
			{
				using var metrics = JsonDocument.Parse(File.ReadAllText(metricsPath));
				// Expects models → track → "test" and keeps only numeric entries. For example,
				// {"win":{"t1":{"test":{"auc":0.7,"x":"a"}}}} gives
				// TestMetrics["win"]["t1"]["auc"] = 0.7.
				foreach (var m in metrics.RootElement.GetProperty("models").EnumerateObject())
				{
					var scores = new Dictionary<string, Dictionary<string, double>>();
					foreach (var track in m.Value.EnumerateObject())
					{
						if (track.Value.TryGetProperty("test", out var test) && test.ValueKind == JsonValueKind.Object)
							scores[track.Name] = test.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Number)
								.ToDictionary(p => p.Name, p => p.Value.GetDouble());
					}
					gen.TestMetrics[m.Name] = scores;
				}
			}
		}
		catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
		{
			// Fields filled before the failure are kept, and any note from training.json is
			// replaced by this message.
			gen.Note = $"（読み込めません: {ex.Message}）";
		}

		return gen;
	}

	/// <summary>使う世代を切り替え、選んだ世代を設定に残す。</summary>
	public void UseGeneration(string name)
	{
		// The location is switched before the choice is saved, so a failed switch leaves the saved
		// setting unchanged. A null name is stored as "".
		_location.Use(name);

		AppConfig.Instance.ModelGeneration = name ?? "";
		AppConfig.Instance.Save();
	}

	/// <remarks>training.json と features.json の両方に書いてある（どちらか片方だけが新しくなると、
	/// 読むところで古い方を見てしまう）。</remarks>
	public void UpdateGenerationNote(ModelGeneration generation, string note)
	{
		if (generation.IsBundled) throw new InvalidOperationException("同梱のモデルのメモは編集できません");

		var jobPath = Path.Combine(generation.Dir, "training.json");
		if (!File.Exists(jobPath)) throw new InvalidOperationException("この世代には training.json がありません");

		// training.json is written first and must exist. features.json is updated only when
		// present.
		SetJsonString(jobPath, "note", note);

		var featuresPath = Path.Combine(generation.Dir, "features.json");
		if (File.Exists(featuresPath)) SetJsonString(featuresPath, "description", note);

		// Updates the object in memory too, so the caller's list shows the new note without
		// reloading.
		generation.Note = note;
		if (generation.Job != null) generation.Job.Note = note;
	}

	private static void SetJsonString(string path, string key, string value)
	{
		// AsObject throws InvalidOperationException when the root is not a JSON object. Other keys
		// are kept, but the file is rewritten indented.
		var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
		root[key] = value;

		// The file is written to a .tmp file and moved over the original, so the original is
		// replaced in one step instead of being left half-written.
		var tmp = path + ".tmp";
		File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
		File.Move(tmp, path, overwrite: true);
	}

	/// <remarks>同梱のモデルと、予測に使っている世代は削除できない。</remarks>
	public void DeleteGeneration(string name)
	{
		// An empty or null name means the bundled models.
		if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("同梱のモデルは削除できません");
		if (name == _location.Generation) throw new InvalidOperationException("予測に使用中の世代は削除できません");

		// Removes the generation's whole folder, including model, metrics and log files.
		Directory.Delete(_location.DirOf(name), recursive: true);
	}

	/// <summary>
	/// 世代が使った特徴量セット。training.json（この画面で学習したとき）を優先し、
	/// なければ世代の features.json と models.json から。
	/// </summary>
	public FeatureSet BuildFeatureSet(ModelGeneration generation)
	{
		var set = ReadFeatureSet(generation);
		Prune(set);
		return set;
	}

	/// <summary>今の学習データに無い名を取り除く（<see cref="FeatureSet.PruneUnavailable"/>）。</summary>
	private void Prune(FeatureSet set)
	{
		var available = GetDataColumns();
		// With no training data the set is left whole, instead of being emptied.
		if (available.Count > 0) set.PruneUnavailable(available.ToHashSet());
	}

	private FeatureSet ReadFeatureSet(ModelGeneration generation)
	{
		var set = new FeatureSet();

		// For jobs from this screen, groups and feature lists are copied into new lists, so
		// editing the set does not change the loaded job. Categorical names are unioned across
		// models.
		if (generation.Job != null)
		{
			set.Name = generation.Job.FeatureSetName;
			set.Groups = generation.Job.Groups.Select(g => new FeatureGroup { Name = g.Name, Features = [.. g.Features] }).ToList();
			foreach (var m in generation.Job.Models)
			{
				set.Features[m.Name] = [.. m.Features];
				set.Categorical.UnionWith(m.Categorical);
			}
			return set;
		}

		// この画面以外で学習した世代（train.exe train）は、世代の中の
		// features.json（グループ名）と models.json（どのモデルがどのファイルか）から読む。
		// モデルの列はモデルのファイルから読む。
		using var features = JsonDocument.Parse(File.ReadAllText(Path.Combine(generation.Dir, "features.json")));
		set.Name = features.RootElement.GetProperty("name").GetString() ?? "";
		foreach (var g in features.RootElement.GetProperty("groups").EnumerateArray())
		{
			set.Groups.Add(new FeatureGroup
			{
				Name = g.GetProperty("name").GetString() ?? "",
				Features = g.GetProperty("features").EnumerateArray().Select(f => f.GetString() ?? "").ToList(),
			});
		}

		using var models = JsonDocument.Parse(File.ReadAllText(Path.Combine(generation.Dir, "models.json")));
		foreach (var m in models.RootElement.GetProperty("models").EnumerateArray())
		{
			// Each models.json entry points to its model file through shiba.file, relative to the
			// generation folder. Column names come from that file, not from features.json.
			var (names, categorical) = ReadModelFeatures(Path.Combine(generation.Dir, m.GetProperty("shiba").GetProperty("file").GetString() ?? ""));
			set.Features[m.GetProperty("name").GetString() ?? ""] = names;
			set.Categorical.UnionWith(categorical);
		}

		return set;
	}

	/// <summary>モデルの列と、その中でも category として扱われているものの名。</summary>
	private static (List<string> Names, List<string> Categorical) ReadModelFeatures(string path)
	{
		var model = JvMlKeiba.Domain.Ml.LightGbmModel.Load(path);
		var names = model.FeatureNames.ToList();

		var categorical = new List<string>();
		// Only the last 400 lines, read from the end, are searched, and the first matching line
		// found stops the search.
		foreach (var line in File.ReadLines(path).Reverse().Take(400))
		{
			if (line.StartsWith("[categorical_feature: ", StringComparison.Ordinal))
			{
				// For example, "[categorical_feature: 3,7]" maps indices 3 and 7 to their feature
				// names. Entries that are not integers, or are at or above the name count, are
				// skipped.
				foreach (var part in line["[categorical_feature: ".Length..].TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries))
				{
					if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i < names.Count)
						categorical.Add(names[i]);
				}
				break;
			}
		}
		return (names, categorical);
	}

	// ==========================================================================
	//  特徴量セットの下書き
	// ==========================================================================

	/// <remarks>
	/// モデルを学習していないときの列の並びや効いた特徴量は、これを基準に画面に出す
	/// （使ったことのある特徴量セットに戻せるようにしておく）。
	/// 下書きも同じ形。
	/// </remarks>
	private string DraftPath => Path.Combine(DataFolder.Path, "featureset.json");

	public void SaveDraftFeatureSet(FeatureSet set)
	{
		// IO and permission errors are swallowed, so a draft that fails to save is lost silently.
		try
		{
			Directory.CreateDirectory(DataFolder.Path);
			File.WriteAllText(DraftPath, JsonSerializer.Serialize(set, DraftOptions));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	public FeatureSet? LoadDraftFeatureSet()
	{
		try
		{
			if (!File.Exists(DraftPath)) return null;
			// Returns null when there is no draft or it cannot be read. A loaded draft is pruned
			// to the current data columns.
			var set = JsonSerializer.Deserialize<FeatureSet>(File.ReadAllText(DraftPath), DraftOptions);
			if (set != null) Prune(set);
			return set;
		}
		catch (Exception ex) when (ex is IOException or JsonException) { return null; }
	}

	// ==========================================================================
	//  特徴量セットの保存と読み込み
	// ==========================================================================

	/// <remarks>
	/// よかった枠は名前を付けて残す。
	/// </remarks>
	public string FeatureSetFolder
	{
		get
		{
			var folder = Path.Combine(DataFolder.Path, "featuresets");
			// The folder is created every time this getter is read.
			Directory.CreateDirectory(folder);
			return folder;
		}
	}

	/// <summary>枠の形で置く（<see cref="SaveDraftFeatureSet"/> と同じ。ファイル名は呼ぶ人が付ける）。</summary>
	public void SaveFeatureSetFile(string path, FeatureSet set) => File.WriteAllText(path, JsonSerializer.Serialize(set, DraftOptions));

	/// <remarks>
	/// グループもモデルの特徴量も無いファイルは特徴量セットのファイルではない。
	/// 形の足りないファイルを黙って空の枠にしない。
	/// </remarks>
	public FeatureSet LoadFeatureSetFile(string path)
	{
		FeatureSet? set;
		// Only JSON errors are wrapped in InvalidDataException, and IO errors propagate unchanged.
		try { set = JsonSerializer.Deserialize<FeatureSet>(File.ReadAllText(path), DraftOptions); }
		catch (JsonException ex) { throw new InvalidDataException($"特徴量セットのファイルとして読み込めません（{ex.Message}）", ex); }

		// Rejects a null result, null collections, or a file with neither groups nor model
		// features, such as one holding only a name.
		if (set == null || (set.Groups == null || set.Features == null)
			|| (set.Groups.Count == 0 && set.Features.Count == 0))
			throw new InvalidDataException("特徴量セットのファイルではありません（グループもモデルの特徴量もありません）");
		// Nulls are normalised here, so later code can use Name and Categorical without checking.
		set.Name ??= "";
		set.Categorical ??= [];
		Prune(set);
		return set;
	}

	// ==========================================================================
	//  学習
	// ==========================================================================

	public TrainingJob CreateJob(
		FeatureSet set,
		IEnumerable<string> models,
		Dictionary<string, string> classifierParameters,
		int classifierIterations,
		int classifierEarlyStopping,
		Dictionary<string, string> rankerParameters,
		int rankerIterations,
		int rankerEarlyStopping,
		int trainFrom,
		int trainTo,
		int validYear,
		int testYear,
		bool pythonRounding,
		string note)
	{
		var folder = DataFolder;

		var job = new TrainingJob
		{
			DataFolder = folder.Path,
			OutputFolder = _location.DirOf(DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)),

			TrainFromYear = trainFrom,
			TrainToYear = trainTo,
			ValidYear = validYear,
			TestYear = testYear,
			PythonRounding = pythonRounding,

			FeatureSetName = set.Name,
			Groups = set.Groups,

			Note = note ?? "",
		};

		foreach (var name in models)
		{
			var definition = ModelDefinition.Of(name);
			// A model with no entry in the set gets an empty feature list.
			var features = set.Features.GetValueOrDefault(name) ?? [];

			// Categorical names are limited to this model's own features. Parameters are copied
			// per model, so one job's dictionaries never share an instance.
			job.Models.Add(new ModelJob
			{
				Name = name,
				Features = [.. features],
				Categorical = [.. features.Where(set.Categorical.Contains)],
				Parameters = new Dictionary<string, string>(definition.IsRanker ? rankerParameters : classifierParameters),
				Iterations = definition.IsRanker ? rankerIterations : classifierIterations,
				EarlyStoppingRounds = definition.IsRanker ? rankerEarlyStopping : classifierEarlyStopping,
			});
		}

		return job;
	}

	public TrainingRun Start(TrainingJob job)
	{
		if (!IsTrainingProgramAvailable) throw new FileNotFoundException("学習のプログラムがありません", TrainingProgramPath);

		var jobsDir = Path.Combine(DataFolder.Path, "jobs");
		Directory.CreateDirectory(jobsDir);

		// The job file is named after the output folder's timestamp. The same job is also saved as
		// last_job.json, which LoadLastJob reads.
		var jobFile = Path.Combine(jobsDir, Path.GetFileName(job.OutputFolder) + ".json");
		job.Save(jobFile);
		job.Save(Path.Combine(DataFolder.Path, "last_job.json"));

		// Passes models.json, the same file ReadGeneration requires in a generation folder.
		return TrainingRun.Start(TrainingProgramPath, "train", jobFile, job.OutputFolder, "models.json");
	}

	/// <remarks>
	/// 特徴量選択の出力は世代とは別の場所に置く。
	/// </remarks>
	public string SelectionRoot => Path.Combine(DataFolder.Path, "selection");

	/// <remarks>
	/// 走らせるたびに新しい場所に置く（前の出力を上書きしない）。
	/// </remarks>
	public FeatureSelectionJob CreateSelectionJob(
		FeatureSet set,
		string model,
		int track,
		ModelGeneration stage1Source,
		Dictionary<string, string> parameters,
		int iterations,
		bool includeUngrouped)
	{
		// Candidates exclude the model's current features, and they are limited to grouped names
		// unless includeUngrouped is set. For example, current {a}, groups {a,b} and columns a,b,c
		// give [b], or [b,c] with includeUngrouped.
		var features = set.FeaturesOf(model).ToList();
		var current = features.ToHashSet();
		var grouped = set.Groups.SelectMany(g => g.Features).ToHashSet();

		var candidates = GetCandidateColumns()
			.Where(c => !current.Contains(c) && (includeUngrouped || grouped.Contains(c)))
			.ToList();

		return new FeatureSelectionJob
		{
			DataFolder = DataFolder.Path,
			OutputFolder = Path.Combine(SelectionRoot, DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)),
			Stage1ModelsDir = stage1Source.Dir,

			Model = model,
			Track = track,
			Features = features,
			Candidates = candidates,
			Categorical = [.. set.Categorical],

			Parameters = new Dictionary<string, string>(parameters),
			Iterations = iterations,
		};
	}

	public TrainingRun StartSelection(FeatureSelectionJob job)
	{
		if (!IsTrainingProgramAvailable) throw new FileNotFoundException("学習のプログラムがありません", TrainingProgramPath);

		Directory.CreateDirectory(job.OutputFolder);

		// job.json in the output folder is what LoadLatestSelection uses to find runs.
		var jobFile = Path.Combine(job.OutputFolder, "job.json");
		job.Save(jobFile);

		return TrainingRun.Start(TrainingProgramPath, "select-features", jobFile, job.OutputFolder, "best.json");
	}

	/// <summary>
	/// 最後に走らせた特徴量選択。作業フォルダに残したジョブと、
	/// 試行ごとの経過（<see cref="FeatureSelectionTrial"/>）と、最良の結果を読む。
	/// </summary>
	public (FeatureSelectionJob Job, List<FeatureSelectionTrial> Trials, FeatureSelectionBest? Result)? LoadLatestSelection()
	{
		if (!Directory.Exists(SelectionRoot)) return null;

		// The newest folder by name that contains job.json wins, and folders without it are
		// skipped.
		var latest = Directory.EnumerateDirectories(SelectionRoot).OrderByDescending(d => d, StringComparer.Ordinal)
			.FirstOrDefault(d => File.Exists(Path.Combine(d, "job.json")));
		if (latest == null) return null;

		try
		{
			var job = FeatureSelectionJob.Load(Path.Combine(latest, "job.json"));
			var trialsFile = Path.Combine(latest, "trials.jsonl");
			// Blank lines are skipped and each remaining line is parsed on its own. Best stays
			// null until the run writes best.json.
			var trials = File.Exists(trialsFile)
				? File.ReadAllLines(trialsFile).Where(l => l.Trim() != "").Select(FeatureSelectionTrial.FromJson).ToList()
				: [];
			var bestFile = Path.Combine(latest, "best.json");
			var best = File.Exists(bestFile) ? FeatureSelectionBest.Load(bestFile) : null;

			return (job, trials, best);
		}
		catch (Exception ex) when (ex is IOException or JsonException) { return null; }
	}

	/// <summary>出力フォルダのログ。走っている最中も、終わった後も読める。</summary>
	public string LoadSelectionLog(string outputFolder)
	{
		var file = Path.Combine(outputFolder, "log.txt");
		// A missing or unreadable log returns an empty string, so the log can be polled while the
		// run is still writing.
		try { return File.Exists(file) ? File.ReadAllText(file) : ""; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
	}

	/// <summary>出力フォルダの最良の結果。無いときや読めないときは null。</summary>
	public FeatureSelectionBest LoadSelectionBest(string outputFolder)
	{
		var file = Path.Combine(outputFolder, "best.json");
		try { return File.Exists(file) ? FeatureSelectionBest.Load(file) : null!; }
		catch (Exception ex) when (ex is IOException or JsonException) { return null!; }
	}

	/// <summary>世代の中に train.log として置く。</summary>
	public void SaveLog(string generationDir, string text)
	{
		// Overwrites any earlier train.log. Write failures are ignored.
		try { File.WriteAllText(Path.Combine(generationDir, "train.log"), text); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>最後に走らせた条件</summary>
	public TrainingJob LoadLastJob()
	{
		var file = Path.Combine(DataFolder.Path, "last_job.json");
		// Returns null when Start has never saved a job or the file cannot be read.
		try { return File.Exists(file) ? TrainingJob.Load(file) : null!; }
		catch (Exception ex) when (ex is IOException or JsonException) { return null!; }
	}
}
