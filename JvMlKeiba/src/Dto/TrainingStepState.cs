/*
 * Three step states; the zero default is Waiting.
 */
namespace JvMlKeiba.Dto;

public enum TrainingStepState
{
    Waiting,
    Running,
    Done,
}
