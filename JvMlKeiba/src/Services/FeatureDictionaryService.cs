/*
 * Builds feature dictionaries from the prediction service's model catalog. Build lists one model's
 * features with gain-based importance. BuildAll takes the union of candidate features and stage1
 * outputs. Both pass names through BuildRows, which adds group, label, description and usage
 * flags. Groups and per-file importance are cached.
 */
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Dto;
namespace JvMlKeiba.Services;

/// <summary>選択モデルが使っている特微量の一覧（特微量辞書）</summary>
public sealed class FeatureDictionaryService
{
	private readonly PredictionService _prediction;

	public FeatureDictionaryService(PredictionService prediction)
	{
		_prediction = prediction;
	}

	private FeatureGroups? _groups;
	private string? _groupsDir;

	/// <summary>
	/// Loads the groups when none are cached or when ModelsDir differs from the folder they were
	/// loaded from.
	/// </summary>
	private FeatureGroups? Groups()
	{
		var dir = _prediction.ModelsDir;
		// モデルフォルダが切替わったら読み直す
		if (_groups == null || _groupsDir != dir)
		{
			_groups = FeatureGroups.Load(dir);
			_groupsDir = dir;
		}
		return _groups;
	}

	public FeatureGroups? GetFeatureGroups() => Groups();

	public bool IsAvailable => _prediction.IsAvailable;

	/// <summary>モデル選択肢</summary>
	public List<(string Name, string DisplayName)> GetModels()
		=> _prediction.GetCatalog().Models.Select(m => (m.Name, m.DisplayName)).ToList();

	/// <summary>選択モデルが使った特微量に絞った辞書</summary>
	public FeatureDictionary? Build(string modelName)
	{
		// First throws if no catalog model has this name. The rows come from the Shiba feature
		// names only.
		var m = _prediction.GetCatalog().Models.First(m => m.Name == modelName);
		var d = BuildRows(m.Shiba.FeatureNames);
		var shibaImp = ImportanceOf(m.ShibaPath);
		var dirtImp = ImportanceOf(m.DirtPath);
		foreach (var r in d.Rows)
		{
			// A feature absent from a model's table, or from a missing file, gets 0.
			r.ShibaImportance = shibaImp.TryGetValue(r.Name, out var v1) ? v1 : 0;
			r.DirtImportance = dirtImp.TryGetValue(r.Name, out var v2) ? v2 : 0;
		}
		return d;
	}

	/// <summary>モデルファイルごとの特微量重要度（gain の%）</summary>
	private readonly Dictionary<string, Dictionary<string, double>> _importance = new();

	/// <summary>
	/// A missing or empty path returns a new, uncached empty table. Otherwise each file is loaded
	/// once and kept by path.
	/// </summary>
	private Dictionary<string, double> ImportanceOf(string path)
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new Dictionary<string, double>();
		if (!_importance.TryGetValue(path, out var imp))
			_importance[path] = imp = ImportanceShares(LightGbmModel.Load(path, true));
		return imp;
	}

	/// <summary>"gain" を分布を変えず%に正規化。非正の場合は空</summary>
	public static Dictionary<string, double> ImportanceShares(LightGbmModel? model)
	{
		var d = new Dictionary<string, double>();
		if (model == null) return d;
		var g = model.FeatureGains();
		// Example: gains [3, 1] sum to 4 and give 75 and 25. A non-positive sum returns empty and
		// never divides.
		var sum = g.Sum();
		if (sum <= 0) return d;
		// Stops at the shorter of gains and names.
		for (var i = 0; i < g.Length && i < model.FeatureNames.Count; i++)
			d[model.FeatureNames[i]] = g[i] / sum * 100.0;
		return d;
	}

	/// <summary>全特徴量候補と全stage1モデル出力の和集合による辞書</summary>
	public FeatureDictionary BuildAll()
	{
		var models = _prediction.GetCatalog().OfStage(1).ToList();
		// Distinct keeps first occurrences, so candidates are numbered before stage1 outputs.
		var names = FeatureCalculator.Names()
			.Where(FeatureCalculator.IsFeatureCandidate)
			.Concat(models.SelectMany(m => JvMlKeiba.Domain.Features.FeatureDefinitions.Stage1
				.Select(d => m.Name + "_" + d.Name)))
			.Distinct().ToList();
		return BuildRows(names);
	}

	private FeatureDictionary BuildRows(IReadOnlyList<string> features)
	{
		var catalog = _prediction.GetCatalog();
		var models = catalog.OfStage(1).Select(m => (m.Name, m.DisplayName)).ToList();
		var labels = JvMlKeiba.Domain.Features.FeatureNameMap.Build(models);
		// stage1 出力の特微量名から元の定義名を引く
		var stage1 = models.SelectMany(m => JvMlKeiba.Domain.Features.FeatureDefinitions.Stage1
				.Select(d => (name: m.Name + "_" + d.Name, d.Name)))
			.GroupBy(x => x.name).ToDictionary(g => g.Key, g => g.First().Name);
		var groups = Groups();
		// One set per catalog model in catalog order, so Used[i] matches GetModels()[i].
		var modelFeatures = catalog.Models.Select(m => m.Shiba.FeatureNames.ToHashSet()).ToList();
		var d = new FeatureDictionary
		{
			FeaturesName = groups.Name,
			Description = groups.Description,
		};
		for (var i = 0; i < features.Count; i++)
		{
			var name = features[i];
			var label = labels.GetValueOrDefault(name, "");
			var note = FeatureDeprecation.Note(name);
			d.Rows.Add(new FeatureDictionaryRow
			{
				No = i + 1,
				Group = groups.GroupOf(name) ?? (stage1.ContainsKey(name) ? "stage1" : ""),
				Name = name,
				Label = string.IsNullOrEmpty(note) ? label : label == "" ? note : label + "\u3000" + note,
				Description = stage1.TryGetValue(name, out var part)
					? FeatureDescriptions.OfStage1(part) : FeatureDescriptions.Of(name),
				Used = modelFeatures.Select(f => f.Contains(name)).ToArray(),
			});
		}
		return d;
	}

}
