/*
 * Resolves the INotificationJobSchedular implementation through DependencyService on first access
 * and returns that cached instance afterwards.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Services
{
    public class JobSchedular
    {
        protected JobSchedular()
        {
        }

        private static INotificationJobSchedular _instance;
        public static INotificationJobSchedular Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = DependencyService.Get<INotificationJobSchedular>();
                }
                return _instance;
            }
        }
    }
}
