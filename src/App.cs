using System;
using System.Windows;

namespace ZalriBex
{
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
                MessageBox.Show(ex.ExceptionObject?.ToString() ?? "未知错误", "CallaRia 安防设备扫描器");
            DispatcherUnhandledException += (s, ex) =>
            {
                MessageBox.Show(ex.Exception.Message, "CallaRia 安防设备扫描器");
                ex.Handled = true;
            };
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "8.0.31.0")]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "8.0.31.0")]
        public static void Main()
        {
            ZalriBex.App app = new ZalriBex.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
