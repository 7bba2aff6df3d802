/*
 * Wraps a LightGBM booster handle. The booster is created from a training dataset and a parameter
 * string, or loaded from a model file. Validation sets are then added and UpdateOneIter is called
 * repeatedly. The model is read back through prediction, evaluation, gain importance or model
 * text. Every native call goes through LgbmNative.Check, which turns a nonzero status into
 * LgbmException. Dispose frees the handle once and then leaves it zero.
 */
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
        // The iteration count reported by the model file is not kept.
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
        // The first call passes a zero-length buffer and a null pointer only to learn the needed
        // length, which includes the terminating NUL. The second call fills a buffer of that size.
        LgbmNative.Check(LgbmNative.LGBM_BoosterSaveModelToString(
            _handle, 0, numIteration, 0, 0L, out var bufferLength, null));
        var buffer = new byte[bufferLength];
        fixed (byte* p = buffer)
        {
            LgbmNative.Check(LgbmNative.LGBM_BoosterSaveModelToString(
                _handle, 0, numIteration, 0, bufferLength, out _, p));
        }

        // bufferLength - 1 drops the trailing NUL before the bytes are decoded as UTF-8.
        return Encoding.UTF8.GetString(buffer, 0, (int)bufferLength - 1);
    }

    /// <summary>行優先の行列を予測する。分類は確率、<paramref name="raw"/> なら変換前の値。</summary>
    public unsafe double[] Predict(double[] values, int rows, int columns, bool raw = false, int numIteration = -1)
    {
        var result = new double[rows];
        // With zero rows an empty array is returned without calling LightGBM.
        if (rows == 0)
        {
            return result;
        }

        fixed (double* data = values)
        fixed (double* output = result)
        {
            // values must hold rows × columns doubles in row-major order (the flag 1). The result
            // holds one value per row, so the model must give one output per row. Start iteration
            // 0 with numIteration -1 uses all iterations.
            LgbmNative.Check(LgbmNative.LGBM_BoosterPredictForMat(
                _handle, data, LgbmNative.DtypeFloat64, rows, columns, 1,
                raw ? LgbmNative.PredictRawScore : LgbmNative.PredictNormal,
                0, numIteration, "", out _, output));
        }

        return result;
    }

    /// <summary>特徴量ごとの gain（分岐で減らした損失の合計）。並びは学習した特徴量の順。</summary>
    public unsafe double[] FeatureImportanceGain(int numIteration = -1)
    {
        LgbmNative.Check(LgbmNative.LGBM_BoosterGetNumFeature(_handle, out var count));
        var result = new double[count];
        fixed (double* output = result)
        {
            // Importance type 1 selects gain rather than split counts.
            LgbmNative.Check(LgbmNative.LGBM_BoosterFeatureImportance(_handle, numIteration, 1, output));
        }

        return result;
    }

    /// <summary>データ（0 が学習、1 からが検証）の評価指標の値（パラメータの metric の順）。</summary>
    public unsafe double[] Evaluate(int dataIndex)
    {
        // The metric count sets the result length, and GetEval writes one value per metric for the
        // chosen dataset index.
        LgbmNative.Check(LgbmNative.LGBM_BoosterGetEvalCounts(_handle, out var count));
        var result = new double[count];
        fixed (double* output = result)
        {
            LgbmNative.Check(LgbmNative.LGBM_BoosterGetEval(_handle, dataIndex, out _, output));
        }

        return result;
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
