/*
 * Shows a base center image with two overlay images layered on it; both overlays start hidden and
 * are shown or hidden separately by their child index.
 */
using Xamarin.Forms;

namespace fenteVex.Diagnostics
{
    public class CenterTile : AbsoluteLayout
    {
        public CenterTile()
        {
            Children.Add(new Image
            {
                Source = "Center.png"
            });
            Children.Add(new Image
            {
                Source = "Mode.png",
                IsVisible = false
            });
            Children.Add(new Image
            {
                Source = "Safety.png",
                IsVisible = false
            });
        }

        public void SetModeActive(bool active)
        {
            // Index 1 is the second image added in the constructor, so the add order there must
            // stay the same.
            Children[1].IsVisible = active;
        }

        public void SetSafetyActive(bool active)
        {
            Children[2].IsVisible = active;
        }
    }
}
