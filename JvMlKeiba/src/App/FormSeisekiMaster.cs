/*
 * Base form for the jockey and trainer master screens, plus the two concrete screens. LoadMaster
 * calls the subclass's LoadProfile and keeps the master and the yearly ranks. The profile panel
 * and grid are then built from them: the rows come from the static Rows table (flat, jump, flat
 * per JRA course, per distance), and there is one column group each for this year, last year and
 * career. The check tool button edits this person's check, and any change to checks reloads the
 * whole screen. Subclasses supply the service call, the check kind and any extra profile lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>成績マスタ（騎手・調教師）の画面の共通基盤。 プロフィールは <see cref="FormMasterProfile"/>、 ここは
/// 集計行構成（平地・障害・場別・距離別）・今年/昨年/通算の成績・チェック表示を持つ。</summary>
public abstract class FormSeisekiMaster : FormMasterProfile
{
    /// <summary>
    /// Set by LoadMaster; FillProfile and CellText dereference it with ! and so depend on it being
    /// loaded.
    /// </summary>
    private SeisekiMaster? _master;
    /// <summary>
    /// Used only in the group titles; null shows no rank.
    /// </summary>
    private int? _thisYearRank, _lastYearRank;
    private Label? _title;
    /// <summary>
    /// Kept so OnResize can rewrap it; null when the check has no comment.
    /// </summary>
    private Label? _checkComment;

    protected FormSeisekiMaster(FormMain main, string code) : base(main, code) { }

    /// <summary>チェックの種別。</summary>
    protected abstract CheckKind CheckKind { get; }

    /// <summary>プロフィール（＝マスタ）と、今年・昨年の年間順位（nullは集計前・集計対象なし）。</summary>
    protected abstract (SeisekiMaster? Master, int? ThisYearRank, int? LastYearRank) LoadProfile();

    protected override void OnLoad(EventArgs e)
    {
        // When no master is loaded, the check editor gets the code in place of a name.
        AddToolButton("チェック", null,
            $"この{KindName}を{CheckMark.KindName(CheckKind)}にします（色・コメント）",
            () => Checks.Edit(this, CheckKind, Code, _master is { } m ? NameText.ListName(m.Name) : Code))
            .DisplayStyle = ToolStripItemDisplayStyle.Text;
        // Subscribed here and removed in OnFormClosed, so a closed form no longer reloads on check
        // changes elsewhere.
        _main.Services.Check.Changed += OnCheckChanged;
        base.OnLoad(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.Check.Changed -= OnCheckChanged;
        base.OnFormClosed(e);
    }

    private void OnCheckChanged() => Reload();

    private void FitCheckComment()
    {
        // Wraps to the client width minus 24 logical units.
        if (_checkComment != null) InfoLabels.FitWrapped(_checkComment, ClientSize.Width - LogicalToDeviceUnits(24));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        FitCheckComment();
    }

    /// <summary>種別特有のプロフィール項目。</summary>
    protected virtual void AddProfile(FlowLayoutPanel flow, SeisekiMaster master) { }

    /// <summary>騎手・調教師共通の集計行構成。</summary>
    private static readonly (string Label, Func<SeisekiSet, ChakuKaisu> Pick)[] Rows = BuildRows();

    protected override GridColumn[] SetColumns => CountColumns;
    /// <summary>
    /// The 2 matches the two overall rows, flat and jump, that BuildRows puts first.
    /// </summary>
    protected override int BoldRows => 2;

    protected override IReadOnlyList<string> RowLabels() => Labels;

    protected override string? LoadMaster()
    {
        (_master, _thisYearRank, _lastYearRank) = LoadProfile();
        return _master is { } m ? NameText.ListName(m.Name) : null;
    }

    /// <summary>
    /// The title order (this year, last year, career) matches the set index 0, 1, 2 that CellText
    /// passes to Seiseki.
    /// </summary>
    protected override IReadOnlyList<string> GroupTitles() =>
    [
        YearTitle(_master?.ThisYear.Year, _thisYearRank, _master?.MakeDate),
        YearTitle(_master?.LastYear.Year, _lastYearRank, null),
        "通算",
    ];

    /// <summary>プロフィール。 表題と、 生年月日などの共通項目はこの基盤が表示し、 種別特有の項目（所属調教師・見習など）は <see cref="AddProfile"/> が表示する。</summary>
    protected override void FillProfile(FlowLayoutPanel flow)
    {
        // Assumes the master loaded; the ! throws otherwise.
        var m = _master!;
        _title = InfoLabels.AddTitle(flow, NameText.ListName(m.Name));
        // チェックの枠と色は表題の文字に当てる
        Checks.PaintLabel(_title, CheckKind, Code);
        InfoLabels.AddText(flow, NameText.ListKana(m.NameKana), SystemColors.GrayText);
        InfoLabels.AddPair(flow, "生年月日", m.BirthDateS + (m.Age is int age ? $"（{age}歳）" : ""));
        if (m.SexS != "") InfoLabels.AddPair(flow, "性別", m.SexS);
        InfoLabels.AddPair(flow, "所属", m.Touzai.ToS());
        AddProfile(flow, m);
        // 値のあるときだけ表示する
        if (m.IssueYear != "")
            InfoLabels.AddPair(flow, "初免許年", $"{m.IssueYear}年" + (m.LicenseYears is int years ? $"（{years}年目）" : ""));
        // 免許を抹消しているときは「引退」扱いとし、 特徴的な表示にする
        if (m.IsDeleted)
            InfoLabels.AddText(flow, "引退（免許抹消）", IndexColor.Emphasis);
        InfoLabels.AddPair(flow, "データ作成日", m.MakeDateS);
        InfoLabels.AddText(flow, $"{KindName}コード {m.Code}", SystemColors.GrayText);
        // チェックのコメントがあれば改行して折り返し表示する
        _checkComment = null;
        // Matches only a non-empty comment; line breaks become spaces so the label can wrap it
        // itself.
        if (Checks.Find(CheckKind, Code) is { Comment: { Length: > 0 } comment })
        {
            // Breaks the flow after the last profile item, so the comment pair starts on its own
            // line.
            flow.SetFlowBreak(flow.Controls[flow.Controls.Count - 1], true);
            _checkComment = InfoLabels.AddWrappedPair(flow, "チェック", comment.ReplaceLineEndings(" "));
            FitCheckComment();
        }
    }

    /// <summary>
    /// Row 2, for example, picks the flat record at the first JRA course from the chosen set.
    /// </summary>
    protected override string CellText(int row, int set, int item, ref CellStyle style) =>
        CountText(Rows[row].Pick(_master!.Seiseki![set]), item, ref style);

    private static (string Label, Func<SeisekiSet, ChakuKaisu> Pick)[] BuildRows()
    {
        var rows = new List<(string, Func<SeisekiSet, ChakuKaisu>)>
        {
            ("平地", s => s.Heichi),
            ("障害", s => s.Shougai),
        };

        // k is a fresh copy on each pass, because a for loop shares one i across iterations and
        // every lambda would otherwise read its final value.
        for (int i = 0; i < Place.JraCodes.Length; i++)
        {
            int k = i;
            rows.Add((new Place(Place.JraCodes[i]).ToS(), s => s.PlaceHeichi[k]));
        }
        // Distance rows follow the course rows, so the distance at index d is row 2 + course count
        // + d.
        for (int i = 0; i < SeisekiSet.KyoriNames.Count; i++)
        {
            int k = i;
            rows.Add((SeisekiSet.KyoriNames[i], s => s.Kyori[k]));
        }

        return [.. rows];
    }

    /// <summary>
    /// Static initializers run in text order, so Rows is already built when Labels reads it.
    /// </summary>
    private static readonly string[] Labels = [.. Rows.Select(r => r.Label)];
}

/// <summary>騎手に関する情報を表示する画面。 騎手の概況・成績と、 そこから出走履歴・詳細分析・所属の調教師の画面へ飛ぶボタン。</summary>
public sealed class FormKishu : FormSeisekiMaster
{
    /// <summary>
    /// Enabled in OnReloaded only when the jockey has a trainer code.
    /// </summary>
    private readonly ToolStripButton _chokyoshi;
    /// <summary>
    /// Set by LoadProfile so the trainer button and OnReloaded can read the trainer code.
    /// </summary>
    private KishuMaster? _kishu;

    public FormKishu(FormMain main, string kishuCode) : base(main, kishuCode)
    {
        AddHistoryButton("この騎手の出走を、レース馬検索の画面に表示します（新しいレースから）",
            () => new() { KishuCode = Code });
        AddToolButton("詳細分析", ToolIcons.Analysis(ToolIconSize), "この騎手の成績を切り口ごとに集計します（年度・クラス・人気・コース・調教師など）",
            () => _main.ShowKishuAnalysis(Code));
        // The click checks the code again in case the button is clicked while no trainer is known.
        _chokyoshi = AddToolButton("所属調教師", ToolIcons.Profile(ToolIconSize), "所属の調教師の画面を開きます",
            () => { if (_kishu is { ChokyoshiCode.Length: > 0 }) _main.ShowChokyoshi(_kishu.ChokyoshiCode); });
    }

    protected override string KindName => "騎手";
    protected override CheckKind CheckKind => CheckKind.Kishu;

    protected override (SeisekiMaster? Master, int? ThisYearRank, int? LastYearRank) LoadProfile()
    {
        // When the service returns null, the master and both ranks all come back null.
        var p = _main.Services.SeisekiMaster.BuildKishu(Code);
        _kishu = p?.Master;
        return (p?.Master, p?.ThisYearRank, p?.LastYearRank);
    }

    protected override void AddProfile(FlowLayoutPanel flow, SeisekiMaster master)
    {
        // The cast holds because LoadProfile only returns the KishuMaster from BuildKishu.
        var k = (KishuMaster)master;
        // 調教師コードがない（フリー）ときは所属の調教師のリンクは出さない
        if (k.ChokyoshiCode != "")
        {
            // Falls back to the trainer code when the short name is empty.
            string name = k.ChokyoshiRyakusho != "" ? NameText.ListName(k.ChokyoshiRyakusho) : k.ChokyoshiCode;
            InfoLabels.AddLinkPair(flow, "所属調教師", name, () => _main.ShowChokyoshi(k.ChokyoshiCode));
        }
        else
        {
            InfoLabels.AddPair(flow, "所属調教師", "フリー");
        }
        // An empty mark means no apprentice line is shown.
        string minarai = MinaraiKigou.Of(k.MinaraiCode);
        if (minarai != "") InfoLabels.AddPair(flow, "見習", minarai);
    }

    protected override void OnReloaded()
    {
        // Disabled while no master is loaded or the jockey has no trainer code.
        _chokyoshi.Enabled = _kishu is { ChokyoshiCode: { Length: > 0 } };
    }
}

/// <summary>調教師に関する情報を表示する画面。 調教師の概況・成績と、 出走履歴・詳細分析・調教傾向・調教一覧へ飛ぶボタン。</summary>
public sealed class FormChokyoshi : FormSeisekiMaster
{
    public FormChokyoshi(FormMain main, string chokyoshiCode) : base(main, chokyoshiCode)
    {
        AddHistoryButton("この調教師の管理馬の出走を、レース馬検索の画面に表示します（新しいレースから）",
            () => new() { ChokyoshiCode = Code });
        AddToolButton("詳細分析", ToolIcons.Analysis(ToolIconSize), "この調教師の成績を切り口ごとに集計します（年度・クラス・人気・コース・騎手など）",
            () => _main.ShowChokyoshiAnalysis(Code));
        AddToolButton("調教傾向", ToolIcons.ChokyoTrend(ToolIconSize), "この調教師の管理馬の、レース前の調教の傾向を表示します（コース・曜日・追い切りの形と成績）",
            () => _main.ShowChokyoTrend(Code));
        AddToolButton("調教一覧", ToolIcons.ChokyoshiChokyoList(ToolIconSize), "この調教師の管理馬の調教を、新しい順に1本ずつ表示します",
            () => _main.ShowChokyoshiChokyoList(Code));
    }

    protected override string KindName => "調教師";
    protected override CheckKind CheckKind => CheckKind.Chokyoshi;

    protected override (SeisekiMaster? Master, int? ThisYearRank, int? LastYearRank) LoadProfile()
    {
        // No master is kept here, since the trainer screen adds no profile lines of its own.
        var p = _main.Services.SeisekiMaster.BuildChokyoshi(Code);
        return (p?.Master, p?.ThisYearRank, p?.LastYearRank);
    }
}
