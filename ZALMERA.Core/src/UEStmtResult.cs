/*
 * Defines control-flow signals for statement execution: latent run states, statement outcomes, and
 * an evaluation result that pairs a value with an outcome, jump address and label.
 */
namespace ZALMERA.UEScript;

public enum LatentRunState
{
    Continue,
    Stop,
    Sleep,
    FinishAnim,
    FinishInterpolation,
    MoveTo,
    MoveToward,
    StrafeTo,
    StrafeFacing,
    TurnTo,
    TurnToward,
    WaitForLanding,
}
public enum UEStmtResult
{
    Next,
    Return,
    Stop,
    Jump,
    Switch,
    GotoLabel,
    Iterator,
    IteratorNext,
    IteratorPop,
}

public struct UEEvalResult
{
    public object? Value;
    public UEStmtResult Result;
    public int JumpAddress;
    public string? Label;
}
