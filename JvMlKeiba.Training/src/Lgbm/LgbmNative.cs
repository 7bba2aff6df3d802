/*
 * Declares the LightGBM C API entry points used by the dataset and booster wrappers, with the
 * integer codes they pass for data types and prediction modes. Strings are marshalled as UTF-8,
 * and callers pin managed arrays with fixed before passing pointers. Every entry point returns an
 * int status that callers pass to Check.
 */
using System.Runtime.InteropServices;

namespace JvMlKeiba.Training.Lgbm;

/// <summary>lib_lightgbmのP/Invoke。</summary>
internal static class LgbmNative
{
    private const string Lib = "lib_lightgbm";

    /// <summary>
    /// Codes 0, 1 and 2 for float32, float64 and int32 match the C API's data type constants.
    /// </summary>
    public const int DtypeFloat32 = 0;
    public const int DtypeFloat64 = 1;
    public const int DtypeInt32 = 2;
    /// <summary>
    /// Predict type 0 gives the normal output, e.g. a probability for binary classification. Type 1
    /// gives the raw score before the link function.
    /// </summary>
    public const int PredictNormal = 0;
    public const int PredictRawScore = 1;

    [DllImport(Lib)]
    private static extern nint LGBM_GetLastError();

    [DllImport(Lib)]
    public static extern unsafe int LGBM_DatasetCreateFromMat(
        void* data, int dataType, int nrow, int ncol, int isRowMajor,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string parameters, nint reference, out nint handle);

    [DllImport(Lib)]
    public static extern unsafe int LGBM_DatasetSetField(
        nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string fieldName, void* fieldData, int numElement, int type);

    /// <summary>
    /// featureNames is an array of pointers to NUL-terminated UTF-8 strings, which
    /// LgbmDataset.SetFeatureNames allocates and frees.
    /// </summary>
    [DllImport(Lib)]
    public static extern int LGBM_DatasetSetFeatureNames(nint handle, nint[] featureNames, int numFeatureNames);

    [DllImport(Lib)]
    public static extern int LGBM_DatasetFree(nint handle);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterCreate(
        nint trainData, [MarshalAs(UnmanagedType.LPUTF8Str)] string parameters, out nint handle);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterCreateFromModelfile(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out int numIterations, out nint handle);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterAddValidData(nint handle, nint validData);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterUpdateOneIter(nint handle, out int isFinished);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterGetCurrentIteration(nint handle, out int iteration);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterGetEvalCounts(nint handle, out int count);

    [DllImport(Lib)]
    public static extern unsafe int LGBM_BoosterGetEval(nint handle, int dataIdx, out int outLen, double* results);

    [DllImport(Lib)]
    public static extern unsafe int LGBM_BoosterSaveModelToString(
        nint handle, int startIteration, int numIteration, int featureImportanceType,
        long bufferLen, out long outLen, byte* outStr);

    [DllImport(Lib)]
    public static extern unsafe int LGBM_BoosterPredictForMat(
        nint handle, void* data, int dataType, int nrow, int ncol, int isRowMajor,
        int predictType, int startIteration, int numIteration,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string parameter, out long outLen, double* outResult);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterFree(nint handle);

    [DllImport(Lib)]
    public static extern int LGBM_BoosterGetNumFeature(nint handle, out int count);

    // importanceType: 0=特徴量を使った回数, 1=特徴量を使ったことの影響の量
    [DllImport(Lib)]
    public static extern unsafe int LGBM_BoosterFeatureImportance(
        nint handle, int numIteration, int importanceType, double* result);

    /// <summary>
    /// Any nonzero status counts as failure, and the last error text is decoded as UTF-8 into
    /// LgbmException.
    /// </summary>
    public static void Check(int result)
    {
        if (result != 0)
        {
            throw new LgbmException(Marshal.PtrToStringUTF8(LGBM_GetLastError()));
        }
    }
}

/// <summary>
/// The message is prefixed with "LightGBM: ".
/// </summary>
public sealed class LgbmException(string? message) : Exception("LightGBM: " + message);
