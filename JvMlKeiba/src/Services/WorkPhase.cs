/*
 * Two phases; Before is the zero default.
 */
namespace JvMlKeiba.Services;

public enum WorkPhase
{
    Before,
    After,
}
