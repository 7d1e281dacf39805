namespace TorbeRex.Studio.Core.Engine;

/// <summary>
/// the model's own relationships cannot do their job - one column is
/// written against several tables, and two paths between two tables can
/// only ever add up - so the engine stood up its own copy and refused
/// before a request ever reached it.
/// </summary>
public sealed class RelationshipsRefusedException : EngineException
{
    /// <summary>
    /// Message is the fixed dialog title and Details is the engine's message plus the fix text.
    /// Engine stays null and Recoverable false, because a retry alone cannot succeed.
    /// </summary>
    public RelationshipsRefusedException(RelationshipProblem problem) : base(problem.DialogTitle) => (Problem, Details) = (problem, problem.DialogText);

    public RelationshipProblem Problem { get; }
}
