namespace JvMlKeiba.App;

partial class FormMain
{
    private void InitializeComponent()
    {
        this.menuStrip = new System.Windows.Forms.MenuStrip();
        this.menuFile = new System.Windows.Forms.ToolStripMenuItem();
        this.menuExit = new System.Windows.Forms.ToolStripMenuItem();
        this.menuOpenDataFolder = new System.Windows.Forms.ToolStripMenuItem();
        this.menuOpenOutputFolder = new System.Windows.Forms.ToolStripMenuItem();
        this.menuOpenJvLog = new System.Windows.Forms.ToolStripMenuItem();
        this.menuFileSeparator = new System.Windows.Forms.ToolStripSeparator();
        this.menuBackup = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRestore = new System.Windows.Forms.ToolStripMenuItem();
        this.menuFileSepBackup = new System.Windows.Forms.ToolStripSeparator();
        this.menuData = new System.Windows.Forms.ToolStripMenuItem();
        this.menuSetup = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRefetch = new System.Windows.Forms.ToolStripMenuItem();
        this.menuUpdate = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRaceDay = new System.Windows.Forms.ToolStripMenuItem();
        this.menuCancel = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDataSep1 = new System.Windows.Forms.ToolStripSeparator();
        this.menuRebuild = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDataSep3 = new System.Windows.Forms.ToolStripSeparator();
        this.menuRaceUmaDerived = new System.Windows.Forms.ToolStripMenuItem();
        this.menuKishuAnalytics = new System.Windows.Forms.ToolStripMenuItem();
        this.menuChokyoshiAnalytics = new System.Windows.Forms.ToolStripMenuItem();
        this.menuHanshokuAnalytics = new System.Windows.Forms.ToolStripMenuItem();
        this.menuCourseAnalytics = new System.Windows.Forms.ToolStripMenuItem();
        this.menuKishuKyakushitsuAnalytics = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRaceUmaLap = new System.Windows.Forms.ToolStripMenuItem();
        this.menuUmaRating = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRi = new System.Windows.Forms.ToolStripMenuItem();
        this.menuGraphPagerank = new System.Windows.Forms.ToolStripMenuItem();
        this.menuHanroDailyStats = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDataSep4 = new System.Windows.Forms.ToolStripSeparator();
        this.menuWorkStatus = new System.Windows.Forms.ToolStripMenuItem();
        this.menuWorkBefore = new System.Windows.Forms.ToolStripMenuItem();
        this.menuWorkAfter = new System.Windows.Forms.ToolStripMenuItem();
        this.menuWorkAll = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDataSep5 = new System.Windows.Forms.ToolStripSeparator();
        this.menuIndividual = new System.Windows.Forms.ToolStripMenuItem();
        this.menuIndividualBefore = new System.Windows.Forms.ToolStripMenuItem();
        this.menuIndividualSep = new System.Windows.Forms.ToolStripSeparator();
        this.menuIndividualAfter = new System.Windows.Forms.ToolStripMenuItem();
        this.menuComment = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDataSepTraining = new System.Windows.Forms.ToolStripSeparator();
        this.menuModelTraining = new System.Windows.Forms.ToolStripMenuItem();
        this.menuCommentExport = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDataSep2 = new System.Windows.Forms.ToolStripSeparator();
        this.menuJvSettings = new System.Windows.Forms.ToolStripMenuItem();
        this.menuSettings = new System.Windows.Forms.ToolStripMenuItem();
        this.menuOptions = new System.Windows.Forms.ToolStripMenuItem();
        this.menuCourseCharacteristics = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRpciKijun = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRaceLevelKijun = new System.Windows.Forms.ToolStripMenuItem();
        this.menuKeitoColors = new System.Windows.Forms.ToolStripMenuItem();
        this.menuView = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRaceList = new System.Windows.Forms.ToolStripMenuItem();
        this.menuKaisaiList = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRaceUmaSearch = new System.Windows.Forms.ToolStripMenuItem();
        this.menuUmaSearch = new System.Windows.Forms.ToolStripMenuItem();
        this.menuBakenSummary = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRaceSearch = new System.Windows.Forms.ToolStripMenuItem();
        this.menuPageRankAnalysis = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRatingAnalysis = new System.Windows.Forms.ToolStripMenuItem();
        this.menuRiAnalysis = new System.Windows.Forms.ToolStripMenuItem();
        this.menuClassStay = new System.Windows.Forms.ToolStripMenuItem();
        this.menuFeatureDictionary = new System.Windows.Forms.ToolStripMenuItem();
        this.menuBacktest = new System.Windows.Forms.ToolStripMenuItem();
        this.menuDecisionTree = new System.Windows.Forms.ToolStripMenuItem();
        this.menuShapDependence = new System.Windows.Forms.ToolStripMenuItem();
        this.menuKishuList = new System.Windows.Forms.ToolStripMenuItem();
        this.menuChokyoshiList = new System.Windows.Forms.ToolStripMenuItem();
        this.menuWindow = new System.Windows.Forms.ToolStripMenuItem();
        this.menuCascade = new System.Windows.Forms.ToolStripMenuItem();
        this.menuTileVertical = new System.Windows.Forms.ToolStripMenuItem();
        this.menuTileHorizontal = new System.Windows.Forms.ToolStripMenuItem();
        this.statusStrip = new System.Windows.Forms.StatusStrip();
        this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
        this.statusProgress = new System.Windows.Forms.ToolStripProgressBar();
        this.menuDataVolume = new System.Windows.Forms.ToolStripMenuItem();

        this.menuStrip.SuspendLayout();
        this.statusStrip.SuspendLayout();
        this.SuspendLayout();

        this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuFile, this.menuData, this.menuView, this.menuSettings, this.menuWindow });
        this.menuStrip.Location = new System.Drawing.Point(0, 0);
        this.menuStrip.MdiWindowListItem = this.menuWindow;
        this.menuStrip.Name = "menuStrip";
        this.menuStrip.Size = new System.Drawing.Size(1264, 24);
        this.menuStrip.TabIndex = 0;

        this.menuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuOpenDataFolder, this.menuOpenOutputFolder, this.menuOpenJvLog, this.menuFileSepBackup, this.menuBackup, this.menuRestore, this.menuFileSeparator, this.menuExit });
        this.menuFile.Name = "menuFile";
        this.menuFile.Text = "ファイル(&F)";

        this.menuOpenDataFolder.Name = "menuOpenDataFolder";
        this.menuOpenDataFolder.Text = "データフォルダを開く(&D)";
        this.menuOpenDataFolder.Click += new System.EventHandler(this.MenuOpenDataFolder_Click);

        this.menuOpenOutputFolder.Name = "menuOpenOutputFolder";
        this.menuOpenOutputFolder.Text = "出力先フォルダを開く(&O)";
        this.menuOpenOutputFolder.Click += new System.EventHandler(this.MenuOpenOutputFolder_Click);

        this.menuOpenJvLog.Name = "menuOpenJvLog";
        this.menuOpenJvLog.Text = "JV-Link のログを開く(&L)";
        this.menuOpenJvLog.Click += new System.EventHandler(this.MenuOpenJvLog_Click);

        this.menuBackup.Name = "menuBackup";
        this.menuBackup.Text = "バックアップ(&B)...";
        this.menuBackup.Click += new System.EventHandler(this.MenuBackup_Click);

        this.menuRestore.Name = "menuRestore";
        this.menuRestore.Text = "復元(&R)...";
        this.menuRestore.Click += new System.EventHandler(this.MenuRestore_Click);

        this.menuExit.Name = "menuExit";
        this.menuExit.Text = "終了(&X)";
        this.menuExit.Click += new System.EventHandler(this.MenuExit_Click);

        // データ操作
        this.menuData.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuSetup, this.menuUpdate, this.menuRefetch, this.menuRaceDay, this.menuCancel, this.menuDataSep1, this.menuWorkStatus, this.menuWorkBefore, this.menuWorkAfter, this.menuWorkAll, this.menuDataSep3, this.menuIndividual, this.menuRebuild, this.menuDataSep4, this.menuComment, this.menuDataSepTraining, this.menuModelTraining });

        // コメント
        this.menuComment.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuCommentExport });
        this.menuComment.Name = "menuComment";
        this.menuComment.Text = "コメント(&M)";

        this.menuCommentExport.Name = "menuCommentExport";
        this.menuCommentExport.Text = "コメントの出力（CSV）(&E)...";
        this.menuCommentExport.Click += new System.EventHandler(this.MenuCommentExport_Click);
        this.menuData.Name = "menuData";
        this.menuData.Text = "データ(&D)";

        this.menuWorkStatus.Name = "menuWorkStatus";
        this.menuWorkStatus.Text = "作業の状況(&W)";
        this.menuWorkStatus.Click += new System.EventHandler(this.MenuWorkStatus_Click);

        this.menuWorkBefore.Name = "menuWorkBefore";
        this.menuWorkBefore.Text = "レース前の準備(&B)...";
        this.menuWorkBefore.Click += new System.EventHandler(this.MenuWorkBefore_Click);

        this.menuWorkAfter.Name = "menuWorkAfter";
        this.menuWorkAfter.Text = "レース後の更新(&A)...";
        this.menuWorkAfter.Click += new System.EventHandler(this.MenuWorkAfter_Click);

        this.menuWorkAll.Name = "menuWorkAll";
        this.menuWorkAll.Text = "全期間の計算(&L)...";
        this.menuWorkAll.Click += new System.EventHandler(this.MenuWorkAll_Click);

        this.menuIndividual.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuIndividualBefore, this.menuHanroDailyStats, this.menuRaceUmaDerived, this.menuGraphPagerank, this.menuKishuAnalytics, this.menuKishuKyakushitsuAnalytics, this.menuChokyoshiAnalytics, this.menuHanshokuAnalytics, this.menuCourseAnalytics, this.menuIndividualSep, this.menuIndividualAfter, this.menuRaceUmaLap, this.menuRi, this.menuUmaRating });
        this.menuIndividual.Name = "menuIndividual";
        this.menuIndividual.Text = "個別の計算(&N)";

        this.menuIndividualBefore.Enabled = false;
        this.menuIndividualBefore.Name = "menuIndividualBefore";
        this.menuIndividualBefore.Text = "レース前の準備（この順に）";

        this.menuIndividualAfter.Enabled = false;
        this.menuIndividualAfter.Name = "menuIndividualAfter";
        this.menuIndividualAfter.Text = "レース後の更新（2. 出走馬派生データ → A. 推定ラップ → B. RI・FI・LI → 週の最後に C. レーティング）";

        this.menuIndividualSep.Name = "menuIndividualSep";

        this.menuDataSep5.Name = "menuDataSep5";
        this.menuRefetch.Name = "menuRefetch";
        this.menuRefetch.Text = "日付を指定して再取得(&F)...";
        this.menuRefetch.Click += new System.EventHandler(this.MenuRefetch_Click);

        this.menuSetup.Name = "menuSetup";
        this.menuSetup.Text = "セットアップ(&S)...";
        this.menuSetup.Click += new System.EventHandler(this.MenuSetup_Click);

        this.menuUpdate.Name = "menuUpdate";
        this.menuUpdate.ShortcutKeys = System.Windows.Forms.Keys.F5;
        this.menuUpdate.Text = "差分取得(&U)";
        this.menuUpdate.Click += new System.EventHandler(this.MenuUpdate_Click);

        this.menuRaceDay.Name = "menuRaceDay";
        this.menuRaceDay.Text = "表示中の開催日の速報取得(&R)";
        this.menuRaceDay.Click += new System.EventHandler(this.MenuRaceDay_Click);

        this.menuCancel.Enabled = false;
        this.menuCancel.Name = "menuCancel";
        this.menuCancel.Text = "取得の中止(&C)";
        this.menuCancel.Click += new System.EventHandler(this.MenuCancel_Click);

        this.menuDataSep1.Name = "menuDataSep1";

        this.menuRebuild.Name = "menuRebuild";
        this.menuRebuild.Text = "索引の再作成(&I)";
        this.menuRebuild.Click += new System.EventHandler(this.MenuRebuild_Click);

        this.menuDataSep3.Name = "menuDataSep3";

        this.menuRaceUmaDerived.Name = "menuRaceUmaDerived";
        this.menuRaceUmaDerived.Text = "2. 出走馬派生データ(&2)...";
        this.menuRaceUmaDerived.Click += new System.EventHandler(this.MenuRaceUmaDerived_Click);

        this.menuKishuAnalytics.Name = "menuKishuAnalytics";
        this.menuKishuAnalytics.Text = "4. 騎手統計(&4)...";
        this.menuKishuAnalytics.Click += new System.EventHandler(this.MenuKishuAnalytics_Click);

        this.menuKishuKyakushitsuAnalytics.Name = "menuKishuKyakushitsuAnalytics";
        this.menuKishuKyakushitsuAnalytics.Text = "5. 騎手の脚質統計(&5)...";
        this.menuKishuKyakushitsuAnalytics.Click += new System.EventHandler(this.MenuKishuKyakushitsuAnalytics_Click);

        this.menuChokyoshiAnalytics.Name = "menuChokyoshiAnalytics";
        this.menuChokyoshiAnalytics.Text = "6. 調教師統計（2 のあと）(&6)...";
        this.menuChokyoshiAnalytics.Click += new System.EventHandler(this.MenuChokyoshiAnalytics_Click);

        this.menuHanshokuAnalytics.Name = "menuHanshokuAnalytics";
        this.menuHanshokuAnalytics.Text = "7. 父・母父の統計(&7)...";
        this.menuHanshokuAnalytics.Click += new System.EventHandler(this.MenuHanshokuAnalytics_Click);

        this.menuCourseAnalytics.Name = "menuCourseAnalytics";
        this.menuCourseAnalytics.Text = "8. コース別統計(&8)...";
        this.menuCourseAnalytics.Click += new System.EventHandler(this.MenuCourseAnalytics_Click);

        this.menuRaceUmaLap.Name = "menuRaceUmaLap";
        this.menuRaceUmaLap.Text = "A. 推定ラップ(&A)...";
        this.menuRaceUmaLap.Click += new System.EventHandler(this.MenuRaceUmaLap_Click);

        this.menuUmaRating.Name = "menuUmaRating";
        this.menuUmaRating.Text = "C. レーティング（週ごと）(&C)...";
        this.menuUmaRating.Click += new System.EventHandler(this.MenuUmaRating_Click);

        this.menuRi.Name = "menuRi";
        this.menuRi.Text = "B. RI・FI・LI(&B)...";
        this.menuRi.Click += new System.EventHandler(this.MenuRi_Click);

        this.menuGraphPagerank.Name = "menuGraphPagerank";
        this.menuGraphPagerank.Text = "3. PageRank(&3)...";
        this.menuGraphPagerank.Click += new System.EventHandler(this.MenuGraphPagerank_Click);

        this.menuHanroDailyStats.Name = "menuHanroDailyStats";
        this.menuHanroDailyStats.Text = "1. 調教の日ごとの統計(&1)";
        this.menuHanroDailyStats.Click += new System.EventHandler(this.MenuHanroDailyStats_Click);

        this.menuDataSep4.Name = "menuDataSep4";
        this.menuDataSepTraining.Name = "menuDataSepTraining";

        this.menuModelTraining.Name = "menuModelTraining";
        this.menuModelTraining.Text = "モデルの学習(&T)";
        this.menuModelTraining.Click += new System.EventHandler(this.MenuModelTraining_Click);

        // 設定
        this.menuSettings.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuOptions, this.menuCourseCharacteristics, this.menuRpciKijun, this.menuRaceLevelKijun, this.menuKeitoColors, this.menuDataVolume, this.menuDataSep2, this.menuJvSettings });
        this.menuSettings.Name = "menuSettings";
        this.menuSettings.Text = "設定(&S)";

        this.menuOptions.Name = "menuOptions";
        this.menuOptions.Text = "オプション(&O)...";
        this.menuOptions.Click += new System.EventHandler(this.MenuOptions_Click);

        this.menuCourseCharacteristics.Name = "menuCourseCharacteristics";
        this.menuCourseCharacteristics.Text = "コースの特徴(&C)";
        this.menuCourseCharacteristics.Click += new System.EventHandler(this.MenuCourseCharacteristics_Click);

        this.menuRpciKijun.Name = "menuRpciKijun";
        this.menuRpciKijun.Size = new System.Drawing.Size(220, 22);
        this.menuRpciKijun.Text = "ペースの基準(&P)";
        this.menuRpciKijun.Click += new System.EventHandler(this.MenuRpciKijun_Click);

        this.menuRaceLevelKijun.Name = "menuRaceLevelKijun";
        this.menuRaceLevelKijun.Size = new System.Drawing.Size(220, 22);
        this.menuRaceLevelKijun.Text = "レースレベルの基準(&L)";
        this.menuRaceLevelKijun.Click += new System.EventHandler(this.MenuRaceLevelKijun_Click);

        this.menuKeitoColors.Name = "menuKeitoColors";
        this.menuKeitoColors.Size = new System.Drawing.Size(220, 22);
        this.menuKeitoColors.Text = "系統の色(&K)";
        this.menuKeitoColors.Click += new System.EventHandler(this.MenuKeitoColors_Click);

        this.menuDataVolume.Name = "menuDataVolume";
        this.menuDataVolume.Size = new System.Drawing.Size(220, 22);
        this.menuDataVolume.Text = "データ量(&V)";
        this.menuDataVolume.Click += new System.EventHandler(this.MenuDataVolume_Click);

        this.menuDataSep2.Name = "menuDataSep2";
        this.menuJvSettings.Name = "menuJvSettings";
        this.menuJvSettings.Text = "JV-Link の設定(&J)...";
        this.menuJvSettings.Click += new System.EventHandler(this.MenuJvSettings_Click);

        // 表示
        this.menuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuRaceList, this.menuKaisaiList, this.menuKishuList, this.menuChokyoshiList, this.menuRaceSearch, this.menuRaceUmaSearch, this.menuUmaSearch, this.menuBakenSummary, this.menuRatingAnalysis, this.menuPageRankAnalysis, this.menuRiAnalysis, this.menuClassStay, this.menuFeatureDictionary, this.menuBacktest, this.menuDecisionTree, this.menuShapDependence });
        this.menuView.Name = "menuView";
        this.menuView.Text = "表示(&V)";

        this.menuRaceList.Name = "menuRaceList";
        this.menuRaceList.Text = "レース一覧(&L)";
        this.menuRaceList.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.L;
        this.menuRaceList.Click += new System.EventHandler(this.MenuRaceList_Click);

        this.menuKaisaiList.Name = "menuKaisaiList";
        this.menuKaisaiList.Text = "成績開催日選択(&D)";
        this.menuKaisaiList.Click += new System.EventHandler(this.MenuKaisaiList_Click);

        this.menuRaceSearch.Name = "menuRaceSearch";
        this.menuRaceSearch.Text = "レース検索(&E)";
        this.menuRaceSearch.Click += new System.EventHandler(this.MenuRaceSearch_Click);

        this.menuRaceUmaSearch.Name = "menuRaceUmaSearch";
        this.menuRaceUmaSearch.Text = "レース馬検索(&S)";
        this.menuRaceUmaSearch.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F;
        this.menuRaceUmaSearch.Click += new System.EventHandler(this.MenuRaceUmaSearch_Click);

        this.menuUmaSearch.Name = "menuUmaSearch";
        this.menuUmaSearch.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.U;
        this.menuUmaSearch.Text = "馬検索(&U)";
        this.menuUmaSearch.Click += new System.EventHandler(this.MenuUmaSearch_Click);

        this.menuBakenSummary.Name = "menuBakenSummary";
        this.menuBakenSummary.Text = "馬券の収支(&B)";
        this.menuBakenSummary.Click += new System.EventHandler(this.MenuBakenSummary_Click);

        this.menuPageRankAnalysis.Name = "menuPageRankAnalysis";
        this.menuPageRankAnalysis.Text = "PageRank 集計(&P)";
        this.menuPageRankAnalysis.Click += new System.EventHandler(this.MenuPageRankAnalysis_Click);

        this.menuRatingAnalysis.Name = "menuRatingAnalysis";
        this.menuRatingAnalysis.Text = "レーティング集計(&R)";
        this.menuRatingAnalysis.Click += new System.EventHandler(this.MenuRatingAnalysis_Click);

        this.menuRiAnalysis.Name = "menuRiAnalysis";
        this.menuRiAnalysis.Text = "RI 集計(&I)";
        this.menuRiAnalysis.Click += new System.EventHandler(this.MenuRiAnalysis_Click);

        this.menuClassStay.Name = "menuClassStay";
        this.menuClassStay.Text = "勝ち上がりの戦数(&W)";
        this.menuClassStay.Click += new System.EventHandler(this.MenuClassStay_Click);


        this.menuFeatureDictionary.Name = "menuFeatureDictionary";
        this.menuFeatureDictionary.Text = "特徴量辞書(&F)";
        this.menuFeatureDictionary.Click += new System.EventHandler(this.MenuFeatureDictionary_Click);

        this.menuBacktest.Name = "menuBacktest";
        this.menuBacktest.Text = "予測の集計(&M)";
        this.menuBacktest.Click += new System.EventHandler(this.MenuBacktest_Click);

        this.menuDecisionTree.Name = "menuDecisionTree";
        this.menuDecisionTree.Text = "決定木の可視化(&G)";
        this.menuDecisionTree.Click += new System.EventHandler(this.MenuDecisionTree_Click);

        this.menuShapDependence.Name = "menuShapDependence";
        this.menuShapDependence.Text = "SHAP の依存プロット(&A)";
        this.menuShapDependence.Click += new System.EventHandler(this.MenuShapDependence_Click);

        this.menuKishuList.Name = "menuKishuList";
        this.menuKishuList.Text = "本日の騎手(&K)";
        this.menuKishuList.Click += new System.EventHandler(this.MenuKishuList_Click);

        this.menuChokyoshiList.Name = "menuChokyoshiList";
        this.menuChokyoshiList.Text = "本日の調教師(&C)";
        this.menuChokyoshiList.Click += new System.EventHandler(this.MenuChokyoshiList_Click);

        // ウィンドウ
        this.menuWindow.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuCascade, this.menuTileVertical, this.menuTileHorizontal });
        this.menuWindow.Name = "menuWindow";
        this.menuWindow.Text = "ウィンドウ(&W)";

        this.menuCascade.Name = "menuCascade";
        this.menuCascade.Text = "重ねて表示(&C)";
        this.menuCascade.Click += new System.EventHandler(this.MenuCascade_Click);

        this.menuTileVertical.Name = "menuTileVertical";
        this.menuTileVertical.Text = "左右に並べて表示(&V)";
        this.menuTileVertical.Click += new System.EventHandler(this.MenuTileVertical_Click);

        this.menuTileHorizontal.Name = "menuTileHorizontal";
        this.menuTileHorizontal.Text = "上下に並べて表示(&H)";
        this.menuTileHorizontal.Click += new System.EventHandler(this.MenuTileHorizontal_Click);

        // ステータスバー
        this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.statusLabel, this.statusProgress });
        this.statusStrip.Location = new System.Drawing.Point(0, 739);
        this.statusStrip.Name = "statusStrip";
        this.statusStrip.Size = new System.Drawing.Size(1264, 22);
        this.statusStrip.TabIndex = 1;

        this.statusLabel.Name = "statusLabel";
        this.statusLabel.Spring = true;
        this.statusLabel.Text = "準備完了";
        this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        this.statusProgress.Name = "statusProgress";
        this.statusProgress.Size = new System.Drawing.Size(200, 16);
        this.statusProgress.Visible = false;

        // フォーム
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1264, 761);
        this.Controls.Add(this.statusStrip);
        this.Controls.Add(this.menuStrip);
        this.IsMdiContainer = true;
        this.MainMenuStrip = this.menuStrip;
        this.Name = "FormMain";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Jv ML Keiba";
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

        this.menuStrip.ResumeLayout(false);
        this.menuStrip.PerformLayout();
        this.statusStrip.ResumeLayout(false);
        this.statusStrip.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
