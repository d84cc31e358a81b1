/*
 * Declares an ImageGallery class that has only an empty constructor.
 */
using FFImageLoading.Maui;
using Microsoft.Maui.Controls;
namespace rallavio;

public class ImageGallery
{
    public ImageGallery()
    {
    }
}
