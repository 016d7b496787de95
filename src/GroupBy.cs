/*
 * Pairs a display label with a property name and a grouped flag.
 */
namespace PlannerAddIn
{
   public class GroupBy
    {
        public string DisplayName { get; set; }

        public string PropertyName { get; set; }

        public bool IsGrouped { get; set; }
    }
}
