/*
 * Fills an about dialog's text fields from the running assembly's version and custom attributes,
 * then colors the window from a saved dark-theme setting. All of this runs once in the
 * constructor, and the close button only closes the window.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace NextImageOCR
{
    /// <summary>
    /// AboutWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // This must run first, because it creates textVersion and the other named elements
            // that the code below writes to.
            InitializeComponent();
            Assembly? assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            System.Version? version = assemblyName.Version;

            Console.WriteLine("アセンブリ名: " + assemblyName.Name);
            Console.WriteLine("バージョン: " + version!.ToString());

            textVersion.Text = version.ToString();

            // Each if is checked on its own, so every attribute updates only its matching field;
            // fields whose attribute is absent keep their XAML values.
            foreach (object attr in assembly.GetCustomAttributes(false))
            {
                if (attr is AssemblyTitleAttribute title)
                {
                    Console.WriteLine("タイトル: " + title.Title);
                    // The assembly name is shown rather than the title, but only when a title
                    // attribute exists.
                    textAppName.Text = assemblyName.Name;
                }

                if (attr is AssemblyDescriptionAttribute description)
                {
                    textDescription.Text = description.Description;
                }

                if (attr is AssemblyCompanyAttribute company)
                {
                    textCompanyName.Text = company.Company;
                }

                if (attr is AssemblyProductAttribute product)
                {
                    // The product name is logged only and shown in no field.
                    Console.WriteLine("製品: " + product.Product);
                }

                if (attr is AssemblyCopyrightAttribute copyright)
                {
                    textAuthor.Text = copyright.Copyright;
                }
            }

            // Both branches pass the setting's value straight to SetDarkTheme.
            if (Properties.Settings.Default.DarkTheme)
            {
                SetDarkTheme(true);
            }
            else
            {
                SetDarkTheme(false);
            }

        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetDarkTheme(bool flag)
        {
            if (flag)
            {
                // ダークテーマ
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E"));
                Foreground = new SolidColorBrush(Colors.LightGray);
                // Returning here stops the light colors below from replacing the dark ones.
                return;
            }
            Background = new SolidColorBrush(Colors.White);
            Foreground = new SolidColorBrush(Colors.Black);
        }
    }
}
