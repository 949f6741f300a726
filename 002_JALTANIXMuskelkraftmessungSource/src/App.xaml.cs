using System.Windows;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace JALTANIX.Muskelkraftmessung
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Once, so that the errors the board library logs are written to a file beside the
            // program.
            FileAppender appender = new FileAppender
            {
                File = "Muskelkraftmessung.log",
                Layout = new PatternLayout("%date %-5level %logger - %message%newline")
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
            base.OnStartup(e);
        }
    }
}
