using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PlannerAddIn
{
    /// <summary>
    /// This is a simple adorner for providing the sorting direction indicator on the ListView column headers.
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// The encapsulated direction indicator for the display
        /// </summary>
        public ListSortDirection Direction { get; private set; }

        /// <summary>
        /// Both arrows are 7 units wide and 4 high, shared by every instance.
        /// </summary>
        private static Geometry ascGeometry =
                Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");

        private static Geometry descGeometry =
                Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        /// <summary>
        /// Create a new instance of SortAdorner
        /// </summary>
        /// <param name="element">UIElement to attach to</param>
        /// <param name="dir">Sorting direction</param>
        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            this.Direction = dir;
        }


        /// <summary>
        /// Override the OnRender to draw a Up/Down arrow based on the Direction property.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Headers narrower than 20 get no arrow, because it is drawn 15 units from the right
            // edge.
            if (this.AdornedElement.RenderSize.Width < 20)
                return;

            // For a 100 by 25 header the offset is (85, 10), which puts the arrow near the right
            // edge and roughly centred vertically.
            TranslateTransform transform = new TranslateTransform
                    (
                            this.AdornedElement.RenderSize.Width - 15,
                            (this.AdornedElement.RenderSize.Height - 5) / 2
                    );
            drawingContext.PushTransform(transform);

            Geometry geometry = ascGeometry;
            if (this.Direction == ListSortDirection.Descending)
                geometry = descGeometry;
            drawingContext.DrawGeometry(Brushes.Black, null, geometry);

            // Pop must match the PushTransform above, or the offset would leak into later drawing.
            drawingContext.Pop();
        }
    }
}
