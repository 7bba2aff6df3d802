/*
 * Thin layer over YosouLogicRepository that raises LogicsChanged after each successful save or
 * delete, and evaluates a logic against a Denma through YosouLogicEvaluator.
 */
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 予想ロジックの読み書きと、出馬表への当てはめ。
/// </summary>
public sealed class YosouLogicService(YosouLogicRepository repository)
{
    public List<YosouLogic> GetLogics() => repository.FindAll();

    /// <summary>名前が一致するロジック。無ければ先頭のもの。</summary>
    public YosouLogic? GetLogic(string name)
    {
        var logics = GetLogics();
        // Falls back to the first logic, so the result is null only when there are none.
        return logics.FirstOrDefault(l => l.Name == name) ?? logics.FirstOrDefault();
    }

    public event Action? LogicsChanged;

    public void Save(YosouLogic logic, string? oldName = null)
    {
        // Saving under the new name before deleting oldName means a failed delete leaves both
        // copies rather than none.
        repository.Save(logic);
        if (!string.IsNullOrEmpty(oldName) && oldName != logic.Name)
            repository.Delete(oldName);
        LogicsChanged?.Invoke();
    }

    public void Delete(string name)
    {
        repository.Delete(name);
        LogicsChanged?.Invoke();
    }

    /// <summary>ロジックで出馬表を評価する。</summary>
    public Domain.Yosou.RaceLogicResult Calculate(YosouLogic logic, Denma denma) =>
        YosouLogicEvaluator.Evaluate(logic, denma.Race, denma.RaceUmaList);
}
