/*
 * Builds a LightGBM dataset from a row-major double matrix. The constructor checks sizes, creates
 * the native dataset, then sets the label field and feature names. Later calls can add weights and
 * query groups. A validation dataset passes the training dataset as reference so it shares its
 * binning. Dispose releases the handle.
 */
using System.Runtime.InteropServices;

namespace JvMlKeiba.Training.Lgbm;

/// <summary>
/// 行優先のdouble行列と正解の値からLightGBMのデータセットを作る。
/// </summary>
public sealed class LgbmDataset : IDisposable
{
    internal nint Handle { get; private set; }

    public int RowCount { get; }

    public unsafe LgbmDataset(
        double[] values,
        int rows,
        int columns,
        float[] labels,
        IReadOnlyList<string> featureNames,
        LgbmParameters parameters,
        LgbmDataset? reference = null)
    {
        // The cast to long keeps rows × columns from overflowing int, e.g. 1,000,000 rows × 3,000
        // columns.
        if (values.Length != (long)rows * columns)
        {
            throw new System.ArgumentException("行列の大きさが行・列の数と合いません");
        }

        if (labels.Length != rows)
        {
            throw new System.ArgumentException("正解の数が行の数と合いません");
        }

        RowCount = rows;
        fixed (double* data = values)
        {
            // The flag 1 marks the matrix as row-major, and a missing reference is passed as
            // handle 0.
            LgbmNative.Check(LgbmNative.LGBM_DatasetCreateFromMat(
                data, LgbmNative.DtypeFloat64, rows, columns, 1,
                parameters.ToString(),
                reference?.Handle ?? 0,
                out var handle));
            Handle = handle;
        }

        fixed (float* data = labels)
        {
            LgbmNative.Check(LgbmNative.LGBM_DatasetSetField(Handle, "label", data, rows, LgbmNative.DtypeFloat32));
        }

        SetFeatureNames(featureNames);
    }

    public unsafe void SetWeights(float[] weights)
    {
        if (weights.Length != RowCount)
        {
            throw new System.ArgumentException("重みの数が行の数と合いません");
        }

        fixed (float* data = weights)
        {
            LgbmNative.Check(LgbmNative.LGBM_DatasetSetField(
                Handle, "weight", data, weights.Length, LgbmNative.DtypeFloat32));
        }
    }

    /// <summary>ランキング学習用。レースごとの行数を行の並び順に与える。</summary>
    public unsafe void SetGroups(int[] sizes)
    {
        // Sizes follow the row order, e.g. races of 16 and 12 horses over 28 rows give [16, 12].
        // They are not checked against RowCount here.
        fixed (int* data = sizes)
        {
            LgbmNative.Check(LgbmNative.LGBM_DatasetSetField(
                Handle, "group", data, sizes.Length, LgbmNative.DtypeInt32));
        }
    }

    private void SetFeatureNames(IReadOnlyList<string> names)
    {
        // Each name is copied to unmanaged UTF-8 memory. The finally block frees every pointer
        // allocated so far and skips the zero entries left if allocation stopped early.
        var pointers = new nint[names.Count];
        try
        {
            for (var i = 0; i < names.Count; i += 1)
            {
                pointers[i] = Marshal.StringToCoTaskMemUTF8(names[i]);
            }

            LgbmNative.Check(LgbmNative.LGBM_DatasetSetFeatureNames(Handle, pointers, pointers.Length));
        }
        finally
        {
            foreach (var pointer in pointers)
            {
                if (pointer != 0)
                {
                    Marshal.FreeCoTaskMem(pointer);
                }
            }
        }
    }

    public void Dispose()
    {
        if (Handle == 0)
        {
            return;
        }

        LgbmNative.LGBM_DatasetFree(Handle);
        Handle = 0;
    }
}
