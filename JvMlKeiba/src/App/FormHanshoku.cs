/*
 * Shows a read-only profile screen for one breeding stallion, with its master data, its lineage
 * and a table of results both as a sire and as a broodmare sire. LoadMaster fetches the profile
 * and both stat arrays into fields, and FillProfile, CellText and OnReloaded then read those
 * fields, so LoadMaster has to run first. The table rows are fixed once from the group codes that
 * resolve. Each cell is looked up by row group code and by set, where set 0 means sire and set 1
 * means broodmare sire.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.App
{
    /// <summary>
    /// 種牡馬の情報・系統・成績を表示する読み取り専用の画面。<br/>
    /// 父として（産駒）と母父としての過去3年の成績を、集計区分ごとに表にする。
    /// </summary>
    public sealed class FormHanshoku : FormMasterProfile
    {
        /// <summary>title に渡された名前（繁殖馬マスタに無い場合に表題へ使う）。</summary>
        private readonly string _nameHint;

        /// <summary>系統説明タブを埋める読み取り専用の枠。</summary>
        private readonly TextBox _keitoText;

        /// <summary>表示に使った繁殖馬の情報。</summary>
        private JvMlKeiba.Services.HanshokuProfile _profile;

        /// <summary>父としての成績（集計区分の番号で引く）。</summary>
        private HanshokuGroupStats[] _sire;

        /// <summary>母父としての成績（集計区分の番号で引く）。</summary>
        private HanshokuGroupStats[] _bms;

        /// <summary>
        /// Every toolbar button captures Code in a lambda, so each one filters by this horse's
        /// registration number, either as SireCode or as BmsCode.
        /// </summary>
        public FormHanshoku(FormMain main, string hanshokuNum, string nameHint) : base(main, hanshokuNum)
        {
            _keitoText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Window,
            };
            // A null hint becomes "", because LoadMaster and FillProfile test for "" to decide
            // whether a hint exists.
            _nameHint = nameHint ?? "";
            AddHistoryButton("この種牡馬の産駒の出走を、レース馬検索の画面に表示します（新しいレースから）", () => new RaceUmaSearchCondition { SireCode = Code });
            AddToolButton("集計", ToolIcons.Stats(ToolIconSize), "この種牡馬の産駒の出走を、切り口ごとに集計します",
                () => _main.ShowRaceUmaSummary(new RaceUmaSearchCondition { SireCode = Code }));
            AddToolButton("母父の戦歴", ToolIcons.History(ToolIconSize), "この馬を母父に持つ馬の出走を、レース馬検索の画面に表示します",
                () => _main.ShowRaceUmaSearch(new RaceUmaSearchCondition { BmsCode = Code }));
            AddToolButton("母父の集計", ToolIcons.Stats(ToolIconSize), "この馬を母父に持つ馬の出走を、切り口ごとに集計します",
                () => _main.ShowRaceUmaSummary(new RaceUmaSearchCondition { BmsCode = Code }));
            AddToolButton("産駒", ToolIcons.UmaList(ToolIconSize), "この種牡馬の産駒を、馬検索の画面に表示します",
                () => _main.ShowUmaSearch(new UmaSearchCondition { FCode = Code }));
            AddToolButton("血統表", ToolIcons.Ketto(ToolIconSize), "この種牡馬の5代血統表を開きます（日本で走っていない馬は繁殖馬マスタから作成します）",
                () => _main.ShowHanshokuKettoTable(Code));
            var keitoPage = new Panel { Padding = new Padding(LogicalToDeviceUnits(12)), BackColor = SystemColors.Window };
            _keitoText.Dock = DockStyle.Fill;
            keitoPage.Controls.Add(_keitoText);
            AddTab("系統説明", keitoPage);
        }

        protected override void OnReloaded()
        {
            // Picks one of four texts: a notice when no lineage is known, only the name when
            // ScreenshotDir is set, the name plus a no-description note, or the name and the
            // trimmed description with normalized line endings.
            var keito = _profile?.Keito;
            _keitoText.Text = keito == null ? "系統が不明です（繁殖馬マスタ・系統情報を取得していないか、系統の無い馬です）"
                : AppConfig.ScreenshotDir != null ? keito.DisplayName
                : string.IsNullOrWhiteSpace(keito.Description) ? keito.DisplayName + Environment.NewLine + Environment.NewLine + "説明がありません"
                : keito.DisplayName + Environment.NewLine + Environment.NewLine + keito.Description.Trim().ReplaceLineEndings(Environment.NewLine);
            // Leaves no text selected after the content is replaced.
            _keitoText.SelectionLength = 0;
        }

        protected override string KindName => "種牡馬";
        protected override GridColumn[] SetColumns => Columns;
        protected override int BoldRows => 1;
        protected override System.Collections.Generic.IReadOnlyList<string> RowLabels() => Labels;
        protected override System.Collections.Generic.IReadOnlyList<string> GroupTitles() => ["父として（産駒・過去3年）", "母父として（過去3年）"];

        protected override string LoadMaster()
        {
            _profile = _main.Services.Ketto.BuildHanshokuProfile(Code);
            // Stats are built as of today's date, in Date8 form, and only for the group codes that
            // survived BuildRows.
            var date = Date8.ToDate8(DateTime.Today);
            var codes = Rows.Select(r => r.Code).ToArray();
            _sire = _main.Services.HanshokuAnalytics.BuildLatestStats(HanshokuKind.Sire, Code, date, codes);
            _bms = _main.Services.HanshokuAnalytics.BuildLatestStats(HanshokuKind.Bms, Code, date, codes);
            // The pattern treats a null name and an empty name alike and falls back to the hint.
            var name = _profile.Hanshoku?.Name is { Length: > 0 } n ? n : _nameHint;
            // Gives null only when there is no name and both stat arrays are null. For example,
            // with no master record and an empty hint but non-null sire stats, the title is Code.
            return name != "" || _sire != null || _bms != null ? (name != "" ? name : Code) : null;
        }

        protected override void FillProfile(FlowLayoutPanel flow)
        {
            // h is null when the horse is missing from the master. Its fields are then skipped,
            // and a gray notice is added further down.
            var h = _profile.Hanshoku;
            InfoLabels.AddTitle(flow, h?.Name is { Length: > 0 } tn ? tn : _nameHint != "" ? _nameHint : Code);
            if (h != null)
            {
                if (h.NameEng != "") InfoLabels.AddText(flow, h.NameEng, SystemColors.GrayText);
                if (h.BirthYear != "") InfoLabels.AddPair(flow, "生年", h.BirthYear + "年");
                if (h.SanchiName != "") InfoLabels.AddPair(flow, "産地", h.SanchiName);
            }
            if (_profile.Keito != null)
            {
                var colors = _main.Services.Ketto.GetKeitoColors().Of(_profile.Keito);
                // The keito colors are optional. Without them the text uses default colors; with
                // them, the text color is derived from the background so that it stays readable.
                InfoLabels.AddText(flow, _profile.Keito.DisplayName, colors == null ? default(Color) : KeitoColors.TextColorOn(colors.Value), colors.GetValueOrDefault());
            }
            // The father is a link that opens his own stallion screen by his registration number
            // and name.
            if (_profile.Father != null) InfoLabels.AddLinkPair(flow, "父", _profile.Father.Name, () => _main.ShowHanshoku(_profile.Father.HanshokuNum, _profile.Father.Name));
            if (_profile.Mother != null) InfoLabels.AddPair(flow, "母", _profile.Mother.Name);
            if (h == null) InfoLabels.AddText(flow, "繁殖馬マスタ（HN）にありません", SystemColors.GrayText);
            InfoLabels.AddText(flow, "繁殖登録番号 " + Code, SystemColors.GrayText);
        }

        protected override string CellText(int row, int set, int item, ref CellStyle style)
        {
            static string Percent(double? v) => RateText.OfRatio(v);
            // set 0 reads the sire stats and any other set reads the broodmare-sire stats. A null
            // array makes st null through the null-conditional indexer.
            var set5 = set == 0 ? _sire : _bms;
            var st = set5?[Rows[row].Code];
            // A missing group or a zero Total dims the cell. Count columns 0–4 show "0", and the
            // ratio and distance columns stay blank, so no percentage is computed from zero
            // starts.
            if (st == null || st.Total == 0)
            {
                CellColors.PaintDim(ref style, dim: true);
                return item < ColTyokusetu ? "0" : "";
            }
            switch (item)
            {
                case ColChaku1: return Number(st.Chaku1);
                case ColChaku2: return Number(st.Chaku2);
                case ColChaku3: return Number(st.Chaku3);
                case ColChakugai: return Number(st.Chakugai);
                case ColTaikei: return Number(st.Total);
                case ColTyokusetu: return Percent(st.WinRatio);
                case ColRentai:
                    // Only the rentai ratio is colored, and only when it has a value.
                    if (st.RentaiRatio is { } renRate) CellColors.PaintRank(ref style, Rank.OfRentaiRatio(renRate));
                    return Percent(st.RentaiRatio);
                case ColHukusyo: return Percent(st.FukushoRatio);
                // The default case is column 8 (勝平距), which has no constant. The average winning
                // distance is formatted with zero decimals, or left blank when it is null.
                default: return st.AvgKyoriWin is { } kyori ? PyMath.FormatFloat(kyori, 0) : "";
            }
        }

        /// <summary>
        /// The order here must match the Col constants and the default case in CellText, because
        /// CellText switches on the column index.
        /// </summary>
        private static readonly GridColumn[] Columns = new GridColumn[]
        {
            new GridColumn("1着", ColWidth.Narrow, HorizontalAlignment.Right) { Grow = true },
            new GridColumn("2着", ColWidth.Narrow, HorizontalAlignment.Right) { Grow = true },
            new GridColumn("3着", ColWidth.Narrow, HorizontalAlignment.Right) { Grow = true },
            new GridColumn("着外", ColWidth.Rate, HorizontalAlignment.Right) { Grow = true },
            new GridColumn("計", ColWidth.Rate, HorizontalAlignment.Right) { Grow = true },
            new GridColumn("勝率", ColWidth.Rate, HorizontalAlignment.Right),
            new GridColumn("連対率", ColWidth.Rate, HorizontalAlignment.Right),
            new GridColumn("複勝率", ColWidth.Rate, HorizontalAlignment.Right),
            new GridColumn("勝平距", ColWidth.Rate, HorizontalAlignment.Right),
        };

        private const int ColChaku1 = 0, ColChaku2 = 1, ColChaku3 = 2, ColChakugai = 3, ColTaikei = 4, ColTyokusetu = 5, ColRentai = 6, ColHukusyo = 7;

        /// <summary>全体・芝・ダート・障害 → 競馬場別（芝・ダート）の順。見つからない集計区分は除く。</summary>
        private static readonly (string Name, int Code)[] Rows = BuildRows();
        private static readonly string[] Labels = Rows.Select(r => r.Name).ToArray();

        /// <summary>
        /// Builds the overall, turf, dirt and steeplechase rows, followed by a turf row and a dirt
        /// row for each JRA course. With ten course codes, that gives up to 24 rows.
        /// </summary>
        private static (string Name, int Code)[] BuildRows()
        {
            var list = new System.Collections.Generic.List<(string, int)>
            {
                ("全体", HanshokuGroups.Find("")),
                ("芝", HanshokuGroups.Find("shiba")),
                ("ダート", HanshokuGroups.Find("dirt")),
                ("障害", HanshokuGroups.Find("shougai")),
            };
            foreach (var code in Place.JraCodes)
            {
                var name = new Place(code).ToS();
                list.Add((name + " 芝", HanshokuGroups.Find("place_" + code + "_shiba")));
                list.Add((name + " ダ", HanshokuGroups.Find("place_" + code + "_dirt")));
            }
            // Find signals an unknown key with a negative code, so those rows are dropped. Labels
            // is built from the filtered Rows, which keeps the two lists aligned by index.
            return [.. list.Where(r => r.Item2 >= 0)];
        }
    }
}
