using System.Runtime.InteropServices;
using System.Text;

namespace JvMlKeiba.Training.Lgbm;

/// <summary>
/// LGBM_Boosterの作成と学習の1反復。
/// </summary>
public sealed class LgbmBooster : IDisposable
{
    private nint _handle;

    public LgbmBooster(LgbmDataset train, LgbmParameters parameters)
    {
        LgbmNative.Check(LgbmNative.LGBM_BoosterCreate(train.Handle, parameters.ToString(), out _handle));
    }

    private LgbmBooster(nint handle)
    {
        _handle = handle;
    }

    public static LgbmBooster Load(string path)
    {
        LgbmNative.Check(LgbmNative.LGBM_BoosterCreateFromModelfile(path, out var iterations, out var handle));
        return new LgbmBooster(handle);
    }

    public void AddValid(LgbmDataset valid)
    {
        LgbmNative.Check(LgbmNative.LGBM_BoosterAddValidData(_handle, valid.Handle));
    }

    /// <returns>これ以上分岐できずに学習が止まったらtrue。</returns>
    public bool UpdateOneIter()
    {
        LgbmNative.Check(LgbmNative.LGBM_BoosterUpdateOneIter(_handle, out var finished));
        return finished != 0;
    }

    public int CurrentIteration
    {
        get
        {
            LgbmNative.Check(LgbmNative.LGBM_BoosterGetCurrentIteration(_handle, out var iteration));
            return iteration;
        }
    }

    /// <summary>学習済みモデルを文字列として取り出す。ファイルには触らない。</summary>
    public unsafe string SaveModelToString(int numIteration = -1)
    {
        LgbmNative.Check(LgbmNative.LGBM_BoosterSaveModelToString(
            _handle, 0, numIteration, 0, 0L, out var bufferLength, null));
        var buffer = new byte[bufferLength];
        fixed (byte* p = buffer)
        {
            LgbmNative.Check(LgbmNative.LGBM_BoosterSaveModelToString(
                _handle, 0, numIteration, 0, bufferLength, out _, p));
        }

        return Encoding.UTF8.GetString(buffer, 0, (int)bufferLength - 1);
    }

    public void Dispose()
    {
        if (_handle == 0)
        {
            return;
        }

        LgbmNative.LGBM_BoosterFree(_handle);
        _handle = 0;
    }
}
