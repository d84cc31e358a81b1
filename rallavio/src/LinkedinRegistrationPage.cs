/*
 * Reuses the LinkedIn login page unchanged under another type name.
 */
using Microsoft.Maui.Controls;

namespace rallavio;

public class LinkedinRegistrationPage : LinkedinLoginPage
{
    public LinkedinRegistrationPage()
    {
    }
}
