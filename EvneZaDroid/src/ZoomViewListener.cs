/*
 * Callbacks for the start, progress and end of zooming, each given zoom, x and y.
 */
namespace EvneZa.Droid
{
    public interface ZoomViewListener
    {
        void onZoomStarted(float zoom, float zoomx, float zoomy);

        void onZooming(float zoom, float zoomx, float zoomy);

        void onZoomEnded(float zoom, float zoomx, float zoomy);
    }

}
