using JvMlKeiba.Plugin;
using System.Text;

namespace JvMlKeiba.Extension.Kol;

/// <summary>
/// 競馬道のコメントの取り込みの機能。
/// </summary>
public sealed class KolPlugin : IPlugin {
    private FormKol? _form;

    /// <summary>
    /// 機能を降ろします。
    /// </summary>
    /// <param name="host">確認・タイトル同期・通知・色・馬とコメントを引く窓口。</param>
    public void Initialize(IPluginHost host) {
        // Shift_JIS は .NET が初期の状態で持っていません（競馬道のファイルはこれです）。
#if NET
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif

        host.AddMenuItem(PluginMenu.Data, "競馬道のコメントの取り込み(&K)", () => {
            if (_form is { IsDisposed: false }) {
                _form.Activate();
                return;
            }
            host.ShowChild(() => _form = new FormKol(host), "競馬道のコメントの取り込み");
        });
    }
}
