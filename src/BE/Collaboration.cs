namespace PlannerAddIn.BE
{
    /// <summary>
    /// Declares no members, so it carries no data or behavior.
    /// </summary>
    public class Collaboration
    {
    }
}
