/*
 * Builds the automatic-voting settings page and edits a list of account drafts in memory until OK
 * is pressed. LoadAccountDrafts fills _accountDrafts from the config and the Windows credential
 * store. The account combo box, the name box and the default check box then work on that list
 * through _editingAccount and _defaultAccount. While code rewrites those controls,
 * _switchingAccount keeps their change handlers quiet. CommitAccountFields copies the input boxes
 * back into the draft on screen, so it runs before every switch, add or save. ApplyIpatOptions
 * validates, writes the credentials of every non-blank draft, deletes those of dropped accounts,
 * and only then updates the config.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>IPAT 連携のオプション（馬券の画面の「購入」から IPAT に自動投票するための設定）。</summary>
public partial class FormOptions
{
    /// <summary>ipatgo.exe の既定の場所。32 ビット版。</summary>
    private const string DefaultIpatGoPath = @"c:\umagen\ipatgo\ipatgo.exe";

    /// <summary>IPATGO のホームページ。ipatgo.exe の入手方法の案内（リンク）。</summary>
    private const string IpatGoWebsite = "https://ipat-tool.example/blog-entry-1.html";

    private CheckBox _ipatEnabled = null!;
    private TextBox _ipatPath = null!;
    private TextBox _accountName = null!;
    private TextBox _inetId = null!;
    private TextBox _kanyushaNo = null!;
    private TextBox _pin = null!;
    private TextBox _pars = null!;
    private ComboBox _accountBox = null!;
    /// <summary>
    /// Working copies of the accounts. The combo box items are these same objects, and edits stay
    /// here until ApplyIpatOptions saves them.
    /// </summary>
    private readonly List<IpatAccountDraft> _accountDrafts = new();
    /// <summary>
    /// The draft whose values fill the input boxes. It is null only if ShowAccount was given null.
    /// </summary>
    private IpatAccountDraft? _editingAccount;
    /// <summary>
    /// The default draft, held by reference. It becomes null when that draft is deleted or its
    /// check box is cleared, so there is at most one default and possibly none.
    /// </summary>
    private IpatAccountDraft? _defaultAccount;
    private CheckBox _accountDefault = null!;
    /// <summary>
    /// True while code rewrites the combo box or the input boxes. The change handlers test it so
    /// they don't copy stale or half-filled values into a draft.
    /// </summary>
    private bool _switchingAccount;
    private NumericUpDown _ipatLimit = null!;

    /// <summary>
    /// Must run after _config is set. It loads the drafts first, so the selection at the end always
    /// has at least one draft to pick.
    /// </summary>
    private void AddIpatOptions()
    {
        LoadAccountDrafts();

        _ipatEnabled = new CheckBox { Text = "IPAT 連携を有効にする", AutoSize = true, Checked = _config.IpatEnabled };

        // A path saved in the config wins. Otherwise the default location is offered only if the
        // file exists there; if it doesn't, the box starts empty.
        var ipatPath = _config.IpatGoPath != ""
            ? _config.IpatGoPath
            : File.Exists(DefaultIpatGoPath) ? DefaultIpatGoPath : "";
        _ipatPath = new TextBox { Text = ipatPath, Width = LogicalToDeviceUnits(360) };
        var browse = new Button { Text = "参照...", AutoSize = true };
        browse.Click += (_, _) => BrowseIpatGo();

        _accountBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(200) };
        var addAccountButton = new Button { Text = "追加", AutoSize = true };
        var deleteAccountButton = new Button { Text = "削除", AutoSize = true };
        addAccountButton.Click += (_, _) => AddAccount();
        deleteAccountButton.Click += (_, _) => DeleteAccount();
        _accountName = new TextBox { Width = LogicalToDeviceUnits(200), MaxLength = 30 };
        _accountDefault = new CheckBox { Text = "デフォルトとして使用", AutoSize = true };

        _inetId = new TextBox { Width = LogicalToDeviceUnits(100), MaxLength = 8 };
        _kanyushaNo = new TextBox { Width = LogicalToDeviceUnits(100), MaxLength = 8 };
        _pin = new TextBox { Width = LogicalToDeviceUnits(60), MaxLength = 4, UseSystemPasswordChar = true };
        _pars = new TextBox { Width = LogicalToDeviceUnits(60), MaxLength = 4, UseSystemPasswordChar = true };
        // The initial value is rounded down to a multiple of 100 and kept within the control's
        // range, so setting Value can't throw. For example, 12,345 becomes 12,300, and 50 becomes
        // 0 and is then raised to 100.
        _ipatLimit = new NumericUpDown
        {
            Minimum = 100,
            Maximum = 10_000_000,
            Increment = 100,
            ThousandsSeparator = true,
            Width = LogicalToDeviceUnits(100),
            TextAlign = HorizontalAlignment.Right,
            Value = Math.Clamp(_config.IpatLimitAmount / 100 * 100, 100, 10_000_000),
        };

        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        AddItem(table, "ipatgo.exe（32 ビット版）", _ipatPath, browse);
        AddItem(table, "口座", _accountBox, addAccountButton, deleteAccountButton);
        AddItem(table, "口座の名前", _accountName);
        AddItem(table, "", _accountDefault);
        AddItem(table, "INET-ID", _inetId);
        AddItem(table, "加入者番号", _kanyushaNo);
        AddItem(table, "暗証番号", _pin);
        AddItem(table, "P-ARS 番号", _pars);
        AddItem(table, "1回の購入の上限", _ipatLimit, new Label { Text = "円", AutoSize = true, Anchor = AnchorStyles.Left });

        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        content.Controls.Add(_ipatEnabled);
        content.Controls.Add(table);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "馬券の画面の「購入」で、買い目を IPATGO で即 PAT に投票します。ipatgo.exe は 32 ビット版を指定してください。口座は複数登録できます。デフォルトの口座は1つで、起動したときに使用します（馬券の画面で切り替えられます）。INET-ID・加入者番号・暗証番号・P-ARS 番号は Windows の資格情報マネージャーに暗号化して保存します（設定ファイルには保存しません）。購入する金額の合計が上限を超えると購入できません。",
        });
        var ipatSiteLine = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 0),
        };
        ipatSiteLine.Controls.Add(new Label
        {
            Text = "IPATGO のホームページ:",
            AutoSize = true,
            Margin = new Padding(3, 3, 0, 3),
            ForeColor = SystemColors.GrayText,
        });
        var ipatSiteLink = new LinkLabel { Text = IpatGoWebsite, AutoSize = true, Margin = new Padding(0, 3, 3, 3) };
        // If the browser can't be started, the Win32Exception is shown as a warning instead of
        // escaping the click handler.
        ipatSiteLink.LinkClicked += (_, _) =>
        {
            try
            {
                BrowserLauncher.Open(IpatGoWebsite);
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show(this, "ページを開けませんでした。\n\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        ipatSiteLine.Controls.Add(ipatSiteLink);
        content.Controls.Add(ipatSiteLine);
        AddPage(PageIpat, content);

        // Handlers are attached only after every control exists. On a selection change, the boxes
        // are first saved into the old draft, which is still _editingAccount, and then the new
        // draft is shown.
        _accountBox.SelectedIndexChanged += (_, _) =>
        {
            if (_switchingAccount) return;
            CommitAccountFields();
            ShowAccount(_accountBox.SelectedItem as IpatAccountDraft);
        };
        // A rename updates the draft at once and rebuilds the combo box items with the same draft
        // selected. RefreshAccountBox sets the flag, so the rebuild doesn't re-enter the selection
        // handler.
        _accountName.TextChanged += (_, _) =>
        {
            if (_switchingAccount || _editingAccount == null) return;
            _editingAccount.Name = _accountName.Text;
            RefreshAccountBox(_editingAccount);
        };
        // Checking the box makes the draft on screen the only default. Unchecking clears the
        // default only when it was this draft, so unchecking some other draft leaves the default
        // alone.
        _accountDefault.CheckedChanged += (_, _) =>
        {
            if (_switchingAccount || _editingAccount == null) return;
            if (_accountDefault.Checked)
            {
                _defaultAccount = _editingAccount;
            }
            else if (_defaultAccount == _editingAccount)
            {
                _defaultAccount = null;
            }
        };

        // The default starts as the account the config marks as current. If no draft has that id,
        // or there is no current account, the first draft is used; index 0 exists because
        // LoadAccountDrafts never leaves the list empty.
        var current = IpatAccount.Current(_config.IpatAccounts, _config.IpatAccountId);
        _defaultAccount = _accountDrafts.FirstOrDefault(d => d.Id == current?.Id) ?? _accountDrafts[0];
        RefreshAccountBox(_defaultAccount);
        ShowAccount((IpatAccountDraft?)_accountBox.SelectedItem);
    }

    /// <summary>表に見出しと入力欄の1行を追加する。入力欄が複数のときは横に並べる。</summary>
    private static void AddItem(TableLayoutPanel table, string caption, params Control[] controls)
    {
        // UseMnemonic is off so an ampersand in a caption shows as typed. In the two-column table
        // the caption takes the first cell and the control the second. Several controls go into
        // one non-wrapping row, so they still fill a single cell.
        table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, UseMnemonic = false });
        if (controls.Length == 1)
        {
            table.Controls.Add(controls[0]);
            return;
        }
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(controls);
        table.Controls.Add(row);
    }

    /// <summary>口座ごとの入力欄。読み込めないときは空の口座だけにする。</summary>
    private void LoadAccountDrafts()
    {
        // When AppConfig.ScreenshotDir is set, the store isn't read at all and the page shows one
        // empty draft.
        if (AppConfig.ScreenshotDir == null)
        {
            try
            {
                // Migration runs before the reads, so each account listed in the config is read by
                // its id afterwards.
                IpatCredentialStore.MigrateLegacy(_config);
                foreach (var account in _config.IpatAccounts)
                {
                    _accountDrafts.Add(new IpatAccountDraft
                    {
                        Id = account.Id,
                        Name = account.Name,
                        Credential = IpatCredentialStore.Read(account.Id),
                    });
                }
            }
            catch (Win32Exception)
            {
                // A store failure throws away any drafts already read, so the page never shows a
                // partial list. The check below then adds one empty draft.
                _accountDrafts.Clear();
            }
        }
        // Guarantees at least one draft; AddIpatOptions and DeleteAccount rely on this.
        if (_accountDrafts.Count == 0) _accountDrafts.Add(new IpatAccountDraft());
    }

    /// <summary>表示している口座に入力項目の値を書き戻す。</summary>
    private void CommitAccountFields()
    {
        // The credential fields are trimmed here but the name isn't. The name is trimmed only when
        // it is written to the config in ApplyIpatOptions.
        if (_editingAccount == null) return;
        _editingAccount.Name = _accountName.Text;
        _editingAccount.Credential = new IpatCredential(
            _inetId.Text.Trim(), _kanyushaNo.Text.Trim(), _pin.Text.Trim(), _pars.Text.Trim());
    }

    /// <summary>
    /// Sets _editingAccount before filling the boxes and raises the flag, so the TextChanged and
    /// CheckedChanged handlers don't write the new values into the wrong draft. A null draft clears
    /// every box and unchecks the default.
    /// </summary>
    private void ShowAccount(IpatAccountDraft? draft)
    {
        _editingAccount = draft;
        _switchingAccount = true;
        _accountName.Text = draft?.Name ?? "";
        _inetId.Text = draft?.Credential.InetId ?? "";
        _kanyushaNo.Text = draft?.Credential.KanyushaNo ?? "";
        _pin.Text = draft?.Credential.Pin ?? "";
        _pars.Text = draft?.Credential.Pars ?? "";
        _accountDefault.Checked = draft != null && draft == _defaultAccount;
        _switchingAccount = false;
    }

    /// <summary>
    /// Rebuilds every item from _accountDrafts and then selects the given draft. The selection
    /// events this raises are ignored because of the flag, so a caller that changes the draft on
    /// screen must call ShowAccount itself.
    /// </summary>
    private void RefreshAccountBox(IpatAccountDraft? selected)
    {
        _switchingAccount = true;
        _accountBox.Items.Clear();
        foreach (var draft in _accountDrafts) _accountBox.Items.Add(draft);
        _accountBox.SelectedItem = selected;
        _switchingAccount = false;
    }

    private void AddAccount()
    {
        CommitAccountFields();
        // Picks the first free default name, starting from count + 1. For example, with two drafts
        // named 口座1 and 口座3, it tries 3, finds that name taken, and uses 口座4.
        var number = _accountDrafts.Count + 1;
        while (_accountDrafts.Any(d => d.Name.Trim() == $"口座{number}")) number++;
        var draft = new IpatAccountDraft { Name = $"口座{number}" };
        _accountDrafts.Add(draft);
        RefreshAccountBox(draft);
        ShowAccount(draft);
        _accountName.Focus();
    }

    private void DeleteAccount()
    {
        if (_editingAccount == null) return;
        // The index is taken before the removal, so the next draft shown is the one that moved
        // into the same place, or the new last one. Deleting index 2 of 3 drafts leaves 2 drafts,
        // and Math.Min(2, 1) shows index 1.
        var index = _accountDrafts.IndexOf(_editingAccount);
        _accountDrafts.Remove(_editingAccount);
        if (_defaultAccount == _editingAccount) _defaultAccount = null;
        // Deleting the only draft replaces it with an empty one, so the list is never empty.
        if (_accountDrafts.Count == 0) _accountDrafts.Add(new IpatAccountDraft());
        var next = _accountDrafts[Math.Min(index, _accountDrafts.Count - 1)];
        RefreshAccountBox(next);
        ShowAccount(next);
    }

    private void BrowseIpatGo()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "ipatgo.exe（32 ビット版）を選択してください",
            Filter = "ipatgo.exe|ipatgo.exe|実行ファイル (*.exe)|*.exe",
        };
        // The dialog opens in the folder of the current path only when that folder exists.
        // Cancelling leaves the text as it was.
        var current = _ipatPath.Text.Trim();
        if (current != "" && Directory.Exists(Path.GetDirectoryName(current)))
        {
            dialog.InitialDirectory = Path.GetDirectoryName(current);
        }
        if (dialog.ShowDialog(this) == DialogResult.OK) _ipatPath.Text = dialog.FileName;
    }

    /// <summary>
    /// Called from ButtonOk_Click after the data folder step. On a validation or store failure it
    /// shows a warning and returns false without touching the config fields below.
    /// </summary>
    private bool ApplyIpatOptions()
    {
        CommitAccountFields();
        var path = _ipatPath.Text.Trim();
        var error = IpatAccountDraft.Validate(_accountDrafts, _ipatEnabled.Checked);
        // Errors in the drafts take precedence. A missing executable counts as an error only while
        // the feature is enabled, so a disabled setup can keep an empty or stale path.
        if (error == null && _ipatEnabled.Checked && (path == "" || !File.Exists(path)))
        {
            error = "ipatgo.exe が見つかりません。場所を指定してください";
        }
        if (error != null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // 入力済みの口座を保存する
        var saved = _accountDrafts.Where(d => !d.IsBlank).ToList();
        try
        {
            foreach (var draft in saved) IpatCredentialStore.Write(draft.Id, draft.Credential);
            // Accounts in the old config whose id matches no saved draft have their stored
            // credentials deleted.
            foreach (var old in _config.IpatAccounts.Where(a => saved.All(d => d.Id != a.Id)))
            {
                IpatCredentialStore.Delete(old.Id);
            }
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show(this, "資格情報マネージャーに保存できませんでした。\n\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        _config.IpatEnabled = _ipatEnabled.Checked;
        _config.IpatGoPath = path;
        _config.IpatLimitAmount = (int)_ipatLimit.Value;
        _config.IpatAccounts = saved.Select(d => new IpatAccount { Id = d.Id, Name = d.Name.Trim() }).ToList();
        // The default id falls back to the first saved draft when the chosen default was blank,
        // deleted or never set. With nothing saved, it becomes an empty string.
        _config.IpatAccountId = (saved.Contains(_defaultAccount!) ? _defaultAccount : saved.FirstOrDefault())?.Id ?? "";
        return true;
    }
}
