/*
 * Opens uma_rating_seed.bin from a given or default directory at most once. It keeps the file only
 * when its StartDate equals the startDate passed to the constructor, and answers FindBefore
 * lookups from it.
 */
using System.IO;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// 馬基礎能力の種ファイル（uma_rating_seed.bin）を開く読み取り専用リーダ。
/// 基礎期開始（StartDate）が一致する種だけを使う。
/// </summary>
public sealed class UmaRatingSeedRepository {
    public const string SeedFileName = "uma_rating_seed.bin";

    private readonly string _path;
    private readonly string _startDate;
    private UmaRatingSeedFile? _seed;
    /// <summary>
    /// Separates "not yet tried" from a cached null, so a missing or mismatched seed is not
    /// reopened on later calls.
    /// </summary>
    private bool _opened;

    /// <param name="dir">種ファイルのディレクトリ（null なら既定）。</param>
    /// <param name="startDate">基礎期開始（ヘッダの StartDate）。一致しない種は無い扱い。</param>
    public UmaRatingSeedRepository(string? dir, string startDate) {
        _path = Path.Combine(dir ?? DefaultDir, SeedFileName);
        _startDate = startDate;
    }

    /// <summary>種の既定ディレクトリ（アプリ配置先の既定フォルダ）。</summary>
    public static string DefaultDir => Path.Combine(AppContext.BaseDirectory, "seeds", "uma_rating");

    /// <summary>種を開く（無い・StartDate が不一致なら null）。最初の呼出しの結果を以後も返す。</summary>
    public UmaRatingSeedFile? FindSeed() {
        if (!_opened) {
            // A seed with a different StartDate counts as no seed, and a seed file that appears
            // later is not picked up by this instance.
            _seed = UmaRatingSeedFile.Open(_path) is {} s && s.StartDate == _startDate ? s : null;
            _opened = true;
        }
        return _seed;
    }

    /// <summary>種から raceCode より前の馬の UmaRating を取る。種なしは null。</summary>
    public UmaRating? FindBefore(string umaCode, RaceCode raceCode) => FindSeed()?.FindBefore(umaCode, raceCode);
}
