/*
 * Draws a vertical strip of five chevrons, each an off image with a hidden on image layered over
 * it, then rotates the whole strip. SetLevel lights a number of chevrons starting from the last
 * child by showing or hiding only the overlay images.
 */
using System;
using Xamarin.Forms;

namespace fenteVex.Diagnostics
{
    class ChevronTile : StackLayout
    {
        public const int NUM_CHEVRONS = 5;
        Direction direction;

        public ChevronTile(Direction dir)
        {
            direction = dir;

            Spacing = 0;

            for(int i = 0; i < NUM_CHEVRONS; ++i)
            {
                var layout = new AbsoluteLayout();
                layout.Children.Add(new Image
                {
                    Source = "ChevronOff.png",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                });
                layout.Children.Add(new Image
                {
                    Source = "Chevron.png",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    IsVisible = false
                });
                Children.Add(layout);
            }
            
            // Rotation is in degrees: the Direction value's integer times 90, so a value of 2
            // turns the strip 180 degrees.
            Rotation = (int)dir * 90;
            Orientation = StackOrientation.Vertical;
        }

        public void SetLevel(int level)
        {
            if (level < 0 || level > NUM_CHEVRONS)
            {
                throw new ArgumentOutOfRangeException(string.Format("Level must be [0,{0}]", NUM_CHEVRONS));
            }
                
            // Counts from the last child: level 2 lights children 4 and 3 (0<2, 1<2) and leaves 0
            // to 2 off, while level 0 hides every overlay.
            for (int i = NUM_CHEVRONS - 1; i >= 0; i--)
            {
                (((AbsoluteLayout)Children[i]).Children[1]).IsVisible = ((NUM_CHEVRONS - 1 - i) < level);
            }
        }
    }
}
