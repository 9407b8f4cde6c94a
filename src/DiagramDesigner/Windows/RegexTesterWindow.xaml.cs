/*
 * Tests a user-typed regular expression against text in a rich text box, highlighting each match
 * and listing its groups, and can ask an AI service to suggest a pattern. ProcessRegex runs on
 * template key-up and on the Refresh and Test buttons. It resets the highlighting, builds
 * RegexOptions from the check boxes, and feeds every match to SetMatchResult, which colors the
 * text and appends group lines. On closing, the window's size and position are saved to
 * Variables.RegexTesterWindowRect, and SetPosition reuses them the next time.
 */
using DiagramDesigner.Models;
using static DiagramDesigner.Models.Globals;
using DiagramDesigner.ViewModels;
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace DiagramDesigner.Windows
{
    public partial class RegexTesterWindow : Window
    {
        /// <summary>
        /// Bound through DataContext = this; its string parameter replaces the current selection in
        /// the template box.
        /// </summary>
        public ICommand RegexButtonCommand { get; }
        /// <summary>
        /// Set once the window has closed, so holders of this instance can tell it is gone.
        /// </summary>
        public bool IsClosed { get; private set; } = false;

        public RegexTesterWindow()
        {
            InitializeComponent();

            RegexButtonCommand = new MVVM_Framework.DelegateCommand(OnRegexButton);

            radioAssistentMode1.IsChecked = true;
            // Passing true for handledEventsToo makes the border clicks fire even when a child
            // element has already marked the mouse-down event handled.
            borderAssistentDescribetask.AddHandler(MouseLeftButtonDownEvent, new RoutedEventHandler(borderAssistentDescribetask_Click), true);
            borderAssistentMatchallsamples.AddHandler(MouseLeftButtonDownEvent, new RoutedEventHandler(borderAssistentMatchallsamples_Click), true);
        }

        private void OnRegexButton(object obj)
        {
            try
            {
                string match = obj as string;
                textTemplate.SelectedText = match;
                textTemplate.Focus();
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            IsClosed = true;
        }

        /// <summary>
        /// With no saved rectangle, the window is half the main window's width and 600 high,
        /// centered on it; a main window 1200 wide at Left 0 gives width 600 and Left 300.
        /// Otherwise the rectangle saved at the last closing is reused.
        /// </summary>
        public void SetPosition(double MainLeft, double MainTop, double MainWidth, double MainHeight)
        {
            try
            {
                System.Drawing.Point point = System.Drawing.Point.Empty;
                double Width = MinWidth;
                double Height = MinHeight;
                try
                {
                    if (Variables.RegexTesterWindowRect.IsEmpty)
                    {
                        Width = MainWidth / 3 * 1.5;
                        Height = 600;
                        point.X = (int)(MainLeft + (MainWidth / 2 - Width / 2));
                        point.Y = (int)(MainTop + (MainHeight / 2 - Height / 2));
                    }
                    else
                    {
                        Width = Variables.RegexTesterWindowRect.Width;
                        Height = Variables.RegexTesterWindowRect.Height;
                        point.X = (int)Variables.RegexTesterWindowRect.X;
                        point.Y = (int)Variables.RegexTesterWindowRect.Y;
                    }
                }
                catch { }
                // Sizes are raised to MinWidth and MinHeight before the point goes through
                // ClassSystem.AdjustScreenPosition together with the final size.
                if (Width< MinWidth) Width = MinWidth;
                if (Height< MinHeight) Height = MinHeight;
                point = ClassSystem.AdjustScreenPosition(point, (int)Width, (int)Height);

                this.Width = Width;
                this.Height = Height;
                this.Left = point.X;
                this.Top = point.Y;
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Makes the window its own DataContext so XAML bindings such as RegexButtonCommand
            // resolve against its members.
            this.DataContext = this;

            this.Title = RegexTesterLanguage.Properties.Resources.WindowTitle +
                        " v." + System.Windows.Forms.Application.ProductVersion;

            richText.Font = new Font("Arial", 12, System.Drawing.FontStyle.Regular);
            richText.BackColor = App.cThemeManager.Apply(Color.White);
            richText.ForeColor = App.cThemeManager.Apply(Color.Black);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // ActualWidth and ActualHeight record the rendered size, which SetPosition reads
                // back as Width and Height next time.
                Variables.RegexTesterWindowRect = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
            }
            catch { }
        }

        private void txtTemplate_KeyUp(object sender, KeyEventArgs e)
        {
            ProcessRegex();
        }

        private void ProcessRegex()
        {
            try
            {
                statusText.Text = "";
                string Template = textTemplate.Text;
                // An empty template returns after clearing the status but before SetDefaultView,
                // so highlights and group lines from the previous run stay visible.
                if (Template.IsEmpty()) return;

                SetDefaultView();

                string InputText = richText.Text;
                RegexOptions CurrentRegexOption = GetRegexOptions();

                Color ColorGroup = Color.Blue;
                int IndexGroup = 0;

                // The ten-second timeout bounds matching; a timeout, like an invalid pattern,
                // lands in the catch and its message is shown in statusText. IndexGroup and
                // ColorGroup start fresh for each run and carry across all matches within it.
                for (Match m = Regex.Match(InputText, Template, CurrentRegexOption, TimeSpan.FromSeconds(10)); m.Success; m = m.NextMatch())
                    SetMatchResult(m, ref IndexGroup, ref ColorGroup);
            }
            catch (Exception ex)
            {
                this.statusText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Normalizes line breaks: CR becomes LF, runs of LF collapse to one, then each becomes
        /// Environment.NewLine. For example, "a\r\nb" gives "a\n\nb", then "a\nb", then "a" +
        /// NewLine + "b", so blank lines are lost.
        /// </summary>
        private string CorrectNewLineRN(string content)
        {
            content = content.Replace("\r", "\n");
            while (content.Contains("\n\n"))
                content = content.Replace("\n\n", "\n");

            content = content.Replace("\n", Environment.NewLine);

            return content;
        }

        /// <summary>
        /// Установить найденный результат 
        /// </summary>
        private void SetMatchResult(Match m, ref int indexGroup, ref Color colorGroup)
        {
            StringBuilder builderResult = new StringBuilder();

            for (int i = 0; i < m.Groups.Count; i++)
            {
                Group group = m.Groups[i];

                // Each successful group re-selects the whole match span, not the group's own span.
                // The match therefore ends with the background of its last successful group, and
                // the color advances once per group.
                if (group.Success)
                {
                    //выделяем цветом часть текста
                    richText.Select(m.Index, m.Length);
                    richText.SelectionColor = Color.Red;
                    richText.SelectionBackColor = colorGroup;

                    // Each channel rises by 100 and resets when it would exceed 255: Blue
                    // (0,0,255) becomes (100,100,10), then (200,200,110), then (100,100,210).
                    colorGroup = Color.FromArgb(colorGroup.R + 100 > 255 ? 100 : colorGroup.R + 100,
                        colorGroup.G + 100 > 255 ? 100 : colorGroup.G + 100,
                        colorGroup.B + 100 > 255 ? 10 : colorGroup.B + 100);

                    string name = group.Name ?? "";
                    string value = group.Value ?? "";
                    // A group with an empty name is labelled with the running counter, which keeps
                    // counting across all matches of one run.
                    if (name.IsEmpty())
                        name = indexGroup.ToString();

                    if (builderResult.Length > 0)
                        builderResult.Append(Environment.NewLine);
                    
                    builderResult.Append(name + " : " + value);
                    indexGroup++;
                }
            }

            // Each match's block ends with a newline so the next match's lines start on their own
            // line; a match with no successful group adds nothing.
            if (builderResult.Length > 0)
            {
                builderResult.Append(Environment.NewLine);
                this.textGroups.AppendText(builderResult.ToString());
            }
        }

        /// <summary>
        /// Установка цвета текста по умолчанию
        /// </summary>
        private void SetDefaultView()
        {
            try
            {
                richText.SelectAll();
                richText.SelectionColor = App.cThemeManager.Apply(Color.Black);
                richText.SelectionBackColor = App.cThemeManager.Apply(Color.White);
                this.textGroups.Text = "";
            }
            catch { }
        }

        /// <summary>
        /// Получить выбраные параметры для RegexOptions
        /// </summary>
        private RegexOptions GetRegexOptions()
        {
            // Singleline is the default. Checking Multiline replaces it rather than adding to it,
            // while IgnoreCase is ORed onto whichever is chosen.
            RegexOptions option = RegexOptions.Singleline;
            
            if (this.checkMultiline.IsChecked.HasValue && this.checkMultiline.IsChecked.Value)
                option = RegexOptions.Multiline;

            if (this.checkIgnoreCase.IsChecked.HasValue && this.checkIgnoreCase.IsChecked.Value)
                option |= RegexOptions.IgnoreCase;

            return option;
        }

        private void butRefresh_Click(object sender, RoutedEventArgs e)
        {
            ProcessRegex();
        }

        private void butAssistentRequest_Click(object sender, RoutedEventArgs e)
        {
            RequestOpenAI();
        }
        /// <summary>
        /// Awaits the prefixed request from App.cOpenAI and swallows any error, and the finally
        /// block hides the loading image whether the call succeeds or fails. With neither radio
        /// button checked, the text is sent without a prefix.
        /// </summary>
        private async void RequestOpenAI()
        {
            try
            {
                string textRequest = this.textAssistentRequest.Text;
                bool mode1 = radioAssistentMode1.IsChecked.GetValueOrDefault();
                bool mode2 = radioAssistentMode2.IsChecked.GetValueOrDefault();

                if (mode1)
                {
                    textRequest = "Write a single-line C# Regex expression for the following task. " + textRequest;
                }
                else if (mode2)
                {
                    textRequest = "Write a single-line C# Regex expression for the following task. Match all of the following samples:" + Environment.NewLine + textRequest;
                }

                this.imgLoadingOpenAI.Visibility = Visibility.Visible;
                string answer = await App.cOpenAI.SendRequestOneLine(textRequest, "2000", "0", 240);
                // An empty reply is replaced by a fixed message so the result box still shows
                // text.
                if (answer.IsEmpty())
                {
                    answer = "The answer to the question has not been received";
                }

                this.textAssistentTemplate.Text = answer;
            }
            catch { }
            finally {
                this.imgLoadingOpenAI.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both sample helpers fill the request box only when it is empty, so a click never
        /// overwrites typed text; each also selects its matching mode.
        /// </summary>
        private void borderAssistentDescribetask_Click(object sender, RoutedEventArgs e)
        {
            if (textAssistentRequest.Text.Length > 0)
                return;

            radioAssistentMode1.IsChecked = true;
            textAssistentRequest.Text =  @"Match email address";
        }
        private void borderAssistentMatchallsamples_Click(object sender, RoutedEventArgs e)
        {
            if (textAssistentRequest.Text.Length > 0)
                return;

            radioAssistentMode2.IsChecked = true;
            textAssistentRequest.Text = RegexTesterLanguage.Properties.Resources.AssistentMatchallsamplesHelp;
        }

        private void butRegextTest_Click(object sender, RoutedEventArgs e)
        {
            ProcessRegex();
        }
    }
}
