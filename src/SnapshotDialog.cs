/*
 * Collects the options for an image of the active view and hands them back as one SnapshotRequest.
 * The constructor builds the window from the XAML string in Layout, looks up its named controls,
 * fills the sheet list and restores the choices kept in static fields from the last accepted
 * dialog. When the primary button is pressed, its handler checks the name, requires at least one
 * destination, asks for a PNG path if a file is wanted, then saves the choices for next time and
 * sets Request before closing with DialogResult true. Callers show the dialog modally and read
 * Request only after a true result; Cancel or Escape leave it null, and a cancelled save prompt
 * keeps the dialog open without setting it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;

namespace MEPFilterManager
{
    /// <summary>
    /// Plain data carrier filled in one step by the OK handler, so every field of a non-null
    /// Request comes from the same validated set of choices.
    /// </summary>
    public class SnapshotRequest
    {
        /// <summary>
        /// Trimmed name that passed the checks: not empty, free of every character in Forbidden,
        /// and, when InProject is set and a taken-name list was passed, not already in that list.
        /// </summary>
        public string Name;
        /// <summary>
        /// Image width taken from the Quality list: index 0 gives 1250, index 2 gives 5000, and
        /// Normal or no selection at all gives 2500.
        /// </summary>
        public int Pixels;
        /// <summary>
        /// True only for the third quality entry, so it is set exactly when Pixels is 5000.
        /// </summary>
        public bool HighDpi;
        /// <summary>
        /// True when the on-screen radio button is checked and false for the whole view; both radio
        /// buttons share one group, so ticking one clears the other.
        /// </summary>
        public bool VisibleOnly;
        /// <summary>
        /// Mirrors the project check box; when it is false, Sheet is forced to -1 whatever the
        /// sheet list shows.
        /// </summary>
        public bool InProject;
        /// <summary>
        /// Zero-based index into the sheets list passed to the constructor, one less than the combo
        /// index because the combo starts with a placeholder entry; with sheets A and B, picking B
        /// (combo index 2) gives 1 and the placeholder gives -1.
        /// </summary>
        public int Sheet;      // -1 = on no sheet
        /// <summary>
        /// Mirrors the file check box; the OK handler refuses to finish unless this or InProject is
        /// true.
        /// </summary>
        public bool ToFile;
        /// <summary>
        /// Path returned by the save prompt, which appends .png when the user types a name without
        /// it; null whenever ToFile is false.
        /// </summary>
        public string FilePath;
    }

    /// <summary>
    /// Modal window whose only output is Request; the static fields below are shared by every
    /// instance, which is how one dialog's accepted choices become the next one's defaults.
    /// </summary>
    public class SnapshotDialog : Window
    {
        /// <summary>
        /// Index into the Quality list restored when the next dialog opens; being static it lasts
        /// for the life of the process, and it is written only when a snapshot is accepted.
        /// </summary>
        private static int _lastQuality = 1;               // Normal
        /// <summary>
        /// Remembers that the whole view was chosen; false starts a fresh process on the on-screen
        /// option.
        /// </summary>
        private static bool _lastWhole;
        /// <summary>
        /// The project destination stays ticked by default until a dialog is accepted with it
        /// cleared.
        /// </summary>
        private static bool _lastProject = true;
        /// <summary>
        /// The PNG destination starts unticked until a dialog is accepted with it ticked.
        /// </summary>
        private static bool _lastFile;

        /// <summary>
        /// Stays null until the OK handler passes every check; read it only after ShowDialog
        /// returns true.
        /// </summary>
        public SnapshotRequest Request;

        /// <summary>
        /// sheets must not be null, since its Count and items are read, and its order defines the
        /// Sheet index in the result. takenNames is consulted only when saving into the project,
        /// using whatever equality its Contains applies; defaultFolder and viewName may be null.
        /// </summary>
        public SnapshotDialog(string defaultName, IList<string> sheets, string defaultFolder,
            ICollection<string> takenNames = null, string viewName = "")
        {
            Title = "View Snapshot - AT Tools";
            Width = 540;
            // Width is fixed and height follows the content, so the window grows when the hint
            // line appears or the expander opens.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12.5;
            UseLayoutRounding = true;
            Icon = Icons.MakeCamera(32);

            // Layout is parsed at run time; every FindName string below must match an x:Name in
            // it, otherwise the cast or the member access that follows throws during construction.
            FrameworkElement root = (FrameworkElement)XamlReader.Parse(Layout);
            Content = root;
            ((TextBlock)root.FindName("tbView")).Text = viewName ?? "";

            TextBox name = (TextBox)root.FindName("tbName");
            name.Text = defaultName;

            // Sheet list: index 0 keeps the snapshot in the project but off any sheet
            ComboBox sheet = (ComboBox)root.FindName("cbSheet");
            // The placeholder wording depends on whether there are any sheets, but either way it
            // sits at index 0, which is why Sheet is computed as SelectedIndex - 1.
            sheet.Items.Add(sheets.Count == 0
                ? "(the project has no sheets - drag it onto one later)"
                : "(none - I will drag it onto a sheet myself)");
            // Sheet names are added in the order given, so combo index i + 1 maps back to
            // sheets[i].
            foreach (string s in sheets) sheet.Items.Add(s);
            // Starts on the placeholder, so nothing goes on a sheet unless the user picks one;
            // unlike the other options, the sheet choice is not remembered between dialogs.
            sheet.SelectedIndex = 0;

            // Its three items sit at fixed positions, 0 Draft, 1 Normal and 2 High, the same
            // positions the Pixels and HighDpi mapping in the OK handler relies on.
            ComboBox qualityBox = (ComboBox)root.FindName("cbQuality");
            // Replaces the IsSelected set in the markup with the remembered index; the lines below
            // likewise replace the markup defaults of the radio buttons and check boxes.
            qualityBox.SelectedIndex = _lastQuality;
            ((RadioButton)root.FindName("rbWhole")).IsChecked = _lastWhole;
            ((RadioButton)root.FindName("rbScreen")).IsChecked = !_lastWhole;
            ((CheckBox)root.FindName("cbProject")).IsChecked = _lastProject;
            ((CheckBox)root.FindName("cbFile")).IsChecked = _lastFile;

            // CheckBox and RadioButton both derive from ToggleButton, so one helper reads either
            // kind; comparing the nullable IsChecked to true treats a null state as off.
            Func<string, bool> on = id => ((ToggleButton)root.FindName(id)).IsChecked == true;
            TextBlock hint = (TextBlock)root.FindName("tbHint");
            // A null or empty message collapses the hint so it takes no space; any other text
            // makes it visible under the cards, and the window grows to fit it.
            Action<string> showHint = text =>
            {
                hint.Text = text ?? "";
                hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            };
            // Ticking or clearing a destination removes a stale hint such as the one asking for at
            // least one destination; it does not check anything again.
            RoutedEventHandler clearHint = (o, e) => { showHint(null); };
            ((CheckBox)root.FindName("cbProject")).Click += clearHint;
            ((CheckBox)root.FindName("cbFile")).Click += clearHint;
            // This handler is attached after the default name is set, so it fires only on edits;
            // each edit drops the error border and the hint, so a warning lasts only until the
            // next change.
            name.TextChanged += (o, e) =>
            {
                // Same brush the TextBox style uses as its normal border, so the box looks
                // untouched again.
                name.BorderBrush = Ui.B("#AEB6BD");
                showHint(null);
            };

            // Runs once the window is loaded, so the default name is selected and the first
            // keystroke replaces it.
            Loaded += (o, e) => { name.Focus(); name.SelectAll(); };

            ((Button)root.FindName("btnOk")).Click += (s, e) =>
            {
                // Trimmed first, so " Level 1 " is checked and saved as "Level 1", and a name of
                // only spaces counts as empty.
                string n = name.Text.Trim();
                string nameProblem = null;
                // Checks run in order and stop at the first problem: empty, then forbidden
                // characters, then a duplicate name, which is tested only when the project box is
                // ticked and a taken-name list was given.
                if (n.Length == 0) nameProblem = "Give the snapshot a name.";
                else if (n.IndexOfAny(Forbidden.ToCharArray()) >= 0)
                    nameProblem = "The name cannot contain \\ : { } [ ] | ; < > ? ` ~";
                else if (on("cbProject") && takenNames != null && takenNames.Contains(n))
                    nameProblem = "The project already has a view named '" + n + "'. Choose another name.";
                // The error border uses the same brush as the hint text; a valid name resets it in
                // case an earlier attempt marked it.
                name.BorderBrush = nameProblem == null ? Ui.B("#AEB6BD") : Ui.B("#A8231B");
                if (nameProblem != null)
                {
                    showHint(nameProblem);
                    // Focus goes back to the name box for correction; the dialog stays open and no
                    // remembered choice changes.
                    name.Focus();
                    return;
                }
                // Tested after the name so a name problem is reported first; with neither
                // destination ticked there would be nowhere to save the image.
                if (!on("cbProject") && !on("cbFile"))
                {
                    showHint("Tick at least one: save in the project, or save a PNG file.");
                    return;
                }

                string filePath = null;
                // The save prompt comes only after every check passes, so the user is never asked
                // for a path that would then be rejected.
                if (on("cbFile"))
                {
                    string fileName = n;
                    // Each character that Windows forbids in file names becomes a hyphen in the
                    // suggested file name only; "Level 1/East" is offered as "Level 1-East.png"
                    // while Request.Name keeps the slash.
                    foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                        fileName = fileName.Replace(c.ToString(), "-");
                    // A null defaultFolder becomes an empty InitialDirectory, leaving the starting
                    // folder to the prompt; AddExtension with DefaultExt adds .png to a typed name
                    // that lacks it.
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "View Snapshot - save the PNG file",
                        Filter = "PNG image (*.png)|*.png",
                        InitialDirectory = defaultFolder ?? "",
                        FileName = fileName + ".png",
                        AddExtension = true,
                        DefaultExt = ".png"
                    };
                    // Cancelling the prompt returns early with nothing stored, so the user can
                    // change options or untick the file box and try again.
                    if (dlg.ShowDialog(this) != true) return;
                    filePath = dlg.FileName;
                }

                // The remembered choices are written only from here on, after any save prompt
                // succeeded, so a rejected or abandoned attempt leaves the previous defaults
                // intact.
                int q = qualityBox.SelectedIndex;
                // An index of -1 means nothing is selected; it is stored as Normal so the next
                // dialog never opens with an empty quality box.
                _lastQuality = q < 0 ? 1 : q;
                // The states are read again from the controls rather than cached, so what is
                // remembered matches what goes into the Request below.
                _lastWhole = on("rbWhole");
                _lastProject = on("cbProject");
                _lastFile = on("cbFile");

                // Pixels maps q of 0 to 1250, 2 to 5000 and any other value, -1 included, to 2500;
                // Sheet is the combo index minus one when saving to the project and -1 otherwise,
                // so a sheet left selected while the project box is cleared is ignored.
                Request = new SnapshotRequest
                {
                    Name = n,
                    Pixels = q == 0 ? 1250 : q == 2 ? 5000 : 2500,
                    HighDpi = q == 2,                              // High = sharper print
                    VisibleOnly = on("rbScreen"),
                    InProject = on("cbProject"),
                    ToFile = on("cbFile"),
                    FilePath = filePath,
                    Sheet = on("cbProject") ? sheet.SelectedIndex - 1 : -1
                };
                // Setting DialogResult closes the modal window and makes ShowDialog return true;
                // WPF throws here if the window was not shown with ShowDialog.
                DialogResult = true;
            };
            ((Button)root.FindName("btnCancel")).Click += (s, e) => { DialogResult = false; };
        }

        /// <summary>
        /// Characters rejected in the snapshot name; the hint text in the OK handler lists them by
        /// hand, so both must change together.
        /// </summary>
        public const string Forbidden = "\\:{}[]|;<>?`~";

        /// <summary>
        /// Markup for the whole window with its styles; the constructor looks up tbView, tbName,
        /// rbScreen, rbWhole, cbQuality, cbProject, cbSheet, cbFile, tbHint, btnOk and btnCancel by
        /// name. The sheet row binds IsEnabled to cbProject's IsChecked, so it is greyed out while
        /// the project box is clear, and IsDefault and IsCancel let Enter and Escape trigger the
        /// two buttons.
        /// </summary>
        private const string Layout = @"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='#E3E6E8' TextElement.Foreground='#20272D'>
  <Grid.Resources>
    <SolidColorBrush x:Key='Accent' Color='#0B5C6B'/>
    <SolidColorBrush x:Key='AccentDark' Color='#07434E'/>
    <SolidColorBrush x:Key='AccentTint' Color='#D5E7EA'/>
    <SolidColorBrush x:Key='Line' Color='#BFC6CC'/>
    <SolidColorBrush x:Key='Hair' Color='#DDE2E6'/>
    <SolidColorBrush x:Key='Muted' Color='#59636C'/>
    <SolidColorBrush x:Key='InkBrush' Color='#20272D'/>
    <SolidColorBrush x:Key='BoardBrush' Color='#E3E6E8'/>
    <FontFamily x:Key='TitleFont'>Bahnschrift, Segoe UI</FontFamily>

    <!-- buttons: square-cut, quiet; the primary one is the only filled control on a screen -->
    <Style TargetType='Button'>
      <Setter Property='Background' Value='White'/>
      <Setter Property='Foreground' Value='#20272D'/>
      <Setter Property='BorderBrush' Value='#AEB6BD'/>
      <Setter Property='BorderThickness' Value='1'/>
      <Setter Property='Padding' Value='12,5'/>
      <Setter Property='MinHeight' Value='27'/>
      <Setter Property='Margin' Value='0,0,6,0'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'
                    BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='2' SnapsToDevicePixels='True'>
              <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#20272D'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#E3E6E8'/></Trigger>
              <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#0B5C6B'/><Setter TargetName='b' Property='BorderThickness' Value='2'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Primary' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'>
      <Setter Property='Background' Value='#0B5C6B'/>
      <Setter Property='BorderBrush' Value='#0B5C6B'/>
      <Setter Property='Foreground' Value='White'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'
                    BorderThickness='1' CornerRadius='2' SnapsToDevicePixels='True'>
              <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#07434E'/><Setter TargetName='b' Property='BorderBrush' Value='#07434E'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#05343C'/></Trigger>
              <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#20272D'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Danger' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'>
      <Setter Property='Foreground' Value='#A8231B'/>
    </Style>
    <Style x:Key='Small' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'>
      <Setter Property='Padding' Value='8,3'/>
      <Setter Property='MinHeight' Value='24'/>
      <Setter Property='Margin' Value='0,0,4,0'/>
      <Setter Property='FontSize' Value='11.5'/>
    </Style>
    <Style x:Key='Swatch' TargetType='Button'>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='#8C959D' BorderThickness='1'/>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#20272D'/><Setter TargetName='b' Property='BorderThickness' Value='2'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style TargetType='TextBox'>
      <Setter Property='Padding' Value='5,3'/>
      <Setter Property='Background' Value='White'/>
      <Setter Property='BorderBrush' Value='#AEB6BD'/>
      <Setter Property='VerticalContentAlignment' Value='Center'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='TextBox'>
            <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='2' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>
              <ScrollViewer x:Name='PART_ContentHost'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#7C868F'/></Trigger>
              <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#0B5C6B'/></Trigger>
              <Trigger Property='IsReadOnly' Value='True'><Setter TargetName='b' Property='Background' Value='#F4F6F7'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <!-- a panel is a sheet of paper on the board: white, one hairline, no shadow -->
    <Style x:Key='Card' TargetType='Border'>
      <Setter Property='Background' Value='White'/>
      <Setter Property='BorderBrush' Value='#BFC6CC'/>
      <Setter Property='BorderThickness' Value='1'/>
      <Setter Property='CornerRadius' Value='0'/>
      <Setter Property='Padding' Value='12'/>
      <Setter Property='SnapsToDevicePixels' Value='True'/>
    </Style>
    <Style x:Key='Plain' TargetType='Border'>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='Padding' Value='0'/>
    </Style>
    <Style x:Key='H' TargetType='TextBlock'>
      <Setter Property='FontFamily' Value='{StaticResource TitleFont}'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='FontSize' Value='14'/>
      <Setter Property='Foreground' Value='#20272D'/>
      <Setter Property='Margin' Value='0,0,0,10'/>
    </Style>
    <Style x:Key='Label' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#59636C'/>
      <Setter Property='FontSize' Value='11.5'/>
      <Setter Property='VerticalAlignment' Value='Center'/>
    </Style>

    <!-- title block: the strip across the top of every main window, drawn like a sheet title block -->
    <Style x:Key='TitleBlock' TargetType='Border'>
      <Setter Property='Background' Value='White'/>
      <Setter Property='BorderBrush' Value='#20272D'/>
      <Setter Property='BorderThickness' Value='0,0,0,2'/>
      <Setter Property='SnapsToDevicePixels' Value='True'/>
    </Style>
    <Style x:Key='TbName' TargetType='TextBlock'>
      <Setter Property='FontFamily' Value='{StaticResource TitleFont}'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='FontSize' Value='19'/>
      <Setter Property='Foreground' Value='#20272D'/>
    </Style>
    <Style x:Key='TbScope' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#59636C'/>
      <Setter Property='FontSize' Value='11.5'/>
      <Setter Property='Margin' Value='0,1,0,0'/>
      <Setter Property='TextTrimming' Value='CharacterEllipsis'/>
    </Style>
    <Style x:Key='TbCell' TargetType='Border'>
      <Setter Property='BorderBrush' Value='#BFC6CC'/>
      <Setter Property='BorderThickness' Value='1,0,0,0'/>
      <Setter Property='Padding' Value='14,9,16,8'/>
      <Setter Property='MinWidth' Value='84'/>
    </Style>
    <Style x:Key='TbKey' TargetType='TextBlock'>
      <Setter Property='Foreground' Value='#59636C'/>
      <Setter Property='FontSize' Value='10.5'/>
    </Style>
    <Style x:Key='TbVal' TargetType='TextBlock'>
      <Setter Property='FontFamily' Value='{StaticResource TitleFont}'/>
      <Setter Property='FontSize' Value='13'/>
      <Setter Property='Foreground' Value='#20272D'/>
      <Setter Property='Margin' Value='0,2,0,0'/>
      <Setter Property='MaxWidth' Value='260'/>
      <Setter Property='TextTrimming' Value='CharacterEllipsis'/>
    </Style>

    <Style x:Key='TplItem' TargetType='ListBoxItem'>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='ListBoxItem'>
            <Border x:Name='b' Background='Transparent' BorderBrush='#DDE2E6' BorderThickness='0,0,0,1' Padding='10,8'>
              <Grid>
                <Border x:Name='mark' Width='3' HorizontalAlignment='Left' Margin='-10,-8,0,-8' Background='Transparent'/>
                <ContentPresenter/>
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#F2F4F5'/></Trigger>
              <Trigger Property='IsSelected' Value='True'>
                <Setter TargetName='b' Property='Background' Value='#D5E7EA'/>
                <Setter TargetName='mark' Property='Background' Value='#0B5C6B'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='ViewRow' TargetType='ListBoxItem'>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='ListBoxItem'>
            <Border x:Name='b' Background='Transparent' Padding='6,3'><ContentPresenter/></Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#F2F4F5'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <!-- folder tabs: the selected tab is cut from the same sheet as the page under it -->
    <Style TargetType='TabControl'>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='TabControl'>
            <Grid>
              <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions>
              <TabPanel IsItemsHost='True' Panel.ZIndex='1' Margin='0'/>
              <Border Grid.Row='1' Background='White' BorderBrush='#BFC6CC' BorderThickness='1' Padding='12' SnapsToDevicePixels='True'>
                <ContentPresenter ContentSource='SelectedContent'/>
              </Border>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style TargetType='TabItem'>
      <Setter Property='Foreground' Value='#59636C'/>
      <Setter Property='FontFamily' Value='{StaticResource TitleFont}'/>
      <Setter Property='FontSize' Value='12.5'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='TabItem'>
            <Border x:Name='b' Background='Transparent' BorderBrush='Transparent' BorderThickness='1,1,1,0' Padding='13,6,13,6' Margin='0,0,1,-1' SnapsToDevicePixels='True'>
              <Grid>
                <Border x:Name='cap' Height='2' VerticalAlignment='Top' Margin='-14,-7,-14,0' Background='Transparent'/>
                <ContentPresenter ContentSource='Header' RecognizesAccessKey='True' HorizontalAlignment='Center'/>
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='#20272D'/></Trigger>
              <Trigger Property='IsSelected' Value='True'>
                <Setter TargetName='b' Property='Background' Value='White'/>
                <Setter TargetName='b' Property='BorderBrush' Value='#BFC6CC'/>
                <Setter TargetName='cap' Property='Background' Value='#0B5C6B'/>
                <Setter Property='Foreground' Value='#20272D'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <!-- grids read like a Revit schedule: ruled cells, a plain header row, no zebra stripes -->
    <Style TargetType='DataGrid'>
      <Setter Property='Background' Value='White'/>
      <Setter Property='RowBackground' Value='White'/>
      <Setter Property='AlternatingRowBackground' Value='White'/>
      <Setter Property='BorderBrush' Value='#BFC6CC'/>
      <Setter Property='GridLinesVisibility' Value='All'/>
      <Setter Property='HorizontalGridLinesBrush' Value='#DDE2E6'/>
      <Setter Property='VerticalGridLinesBrush' Value='#E9ECEF'/>
      <Setter Property='RowHeaderWidth' Value='0'/>
    </Style>
    <Style TargetType='DataGridColumnHeader'>
      <Setter Property='Background' Value='#EDF0F2'/>
      <Setter Property='Foreground' Value='#20272D'/>
      <Setter Property='FontFamily' Value='{StaticResource TitleFont}'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='FontSize' Value='11.5'/>
      <Setter Property='Padding' Value='6,6'/>
      <Setter Property='BorderBrush' Value='#BFC6CC'/>
      <Setter Property='BorderThickness' Value='0,0,1,1'/>
      <Setter Property='SnapsToDevicePixels' Value='True'/>
    </Style>
    <Style TargetType='DataGridCell'>
      <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='BorderBrush' Value='Transparent'/>
      <Setter Property='BorderThickness' Value='1'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='DataGridCell'>
            <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='4,0'>
              <ContentPresenter VerticalAlignment='Center'/>
            </Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
      <Style.Triggers>
        <Trigger Property='IsSelected' Value='True'>
          <Setter Property='Background' Value='#D5E7EA'/>
          <Setter Property='Foreground' Value='#20272D'/>
        </Trigger>
        <Trigger Property='IsKeyboardFocusWithin' Value='True'>
          <Setter Property='BorderBrush' Value='#0B5C6B'/>
        </Trigger>
      </Style.Triggers>
    </Style></Grid.Resources>
  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>

  <Border Style='{StaticResource TitleBlock}'><DockPanel>
    <Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Version'/><TextBlock Style='{StaticResource TbVal}' Text='1.5.1'/></StackPanel></Border>
    <Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Active view'/><TextBlock x:Name='tbView' Style='{StaticResource TbVal}' MaxWidth='170'/></StackPanel></Border>
    <StackPanel Margin='16,9,16,9' VerticalAlignment='Center'><TextBlock Style='{StaticResource TbName}' Text='View Snapshot'/><TextBlock Style='{StaticResource TbScope}' Text='Freezes the active view into an image'/></StackPanel>
  </DockPanel></Border>

  <StackPanel Grid.Row='1' Margin='16,12,16,16'>
    <Border Style='{StaticResource Card}'>
      <StackPanel>
        <TextBlock Style='{StaticResource Label}' Text='Name' Margin='0,0,0,4'/>
        <TextBox x:Name='tbName' ToolTip='Name of the image in the Project Browser and of the PNG file.'/>
        <TextBlock Style='{StaticResource Label}' Text='What to capture' Margin='0,12,0,4'/>
        <RadioButton x:Name='rbScreen' GroupName='area' IsChecked='True' Content='What I see on screen now (like a screenshot)' Margin='0,0,0,4'
                     ToolTip='Only the part of the view inside the Revit window, at the current zoom.'/>
        <RadioButton x:Name='rbWhole' GroupName='area' Content='The whole view'
                     ToolTip='Everything in the view, up to its crop region - even what is scrolled out of sight.'/>
        <TextBlock Style='{StaticResource Label}' Text='Quality' Margin='0,12,0,4'/>
        <ComboBox x:Name='cbQuality' Padding='8,5' ToolTip='Width of the image in pixels. Higher is sharper on a printed sheet and makes the project file larger.'>
          <ComboBoxItem Content='Draft - 1250 px'/>
          <ComboBoxItem Content='Normal - 2500 px' IsSelected='True'/>
          <ComboBoxItem Content='High - 5000 px (sharper print, larger file)'/>
        </ComboBox>
      </StackPanel>
    </Border>
    <Border Style='{StaticResource Card}' Margin='0,10,0,0'>
      <StackPanel>
        <CheckBox x:Name='cbProject' IsChecked='True' Content='Save in the project (Project Browser > Renderings)'/>
        <DockPanel Margin='22,8,0,0' IsEnabled='{Binding IsChecked, ElementName=cbProject}'>
          <TextBlock Style='{StaticResource Label}' Text='Place on sheet' Margin='0,0,8,0'/>
          <ComboBox x:Name='cbSheet' Padding='8,5' ToolTip='The image is put in the middle of this sheet; move and resize it there.'/>
        </DockPanel>
        <CheckBox x:Name='cbFile' Content='Also save a PNG file (you choose where after Take snapshot)' Margin='0,12,0,0'/>
      </StackPanel>
    </Border>
    <TextBlock x:Name='tbHint' Foreground='#A8231B' TextWrapping='Wrap' Margin='0,10,0,0' Visibility='Collapsed'/>
    <Expander Header='About this tool' Margin='0,12,0,0' Foreground='{StaticResource Muted}'>
      <StackPanel Margin='2,8,0,0' TextElement.Foreground='{StaticResource InkBrush}'>
        <TextBlock TextWrapping='Wrap' Margin='0,0,0,6' Text='Takes a picture of the active view as it looks now - plan, section, 3D view or sheet - with its filters, overrides and temporary hide or isolate.'/>
        <TextBlock TextWrapping='Wrap' Margin='0,0,0,6' Text='The picture does not follow the model: later changes do not show in it. That makes it a record of a stage, a markup background or a key plan.'/>
        <TextBlock TextWrapping='Wrap' Margin='0,0,0,6' Text='Saved in the project it appears under Renderings in the Project Browser and can sit on a sheet. Saved as PNG it is a normal image file.'/>
        <TextBlock TextWrapping='Wrap' Margin='0,0,0,6' Text='It never changes the view, the model or other sheets, and never replaces an image that already has the same name.'/>
        <TextBlock TextWrapping='Wrap' Text='To undo: Undo in Revit (one step, AT Tools - View snapshot) removes the image and its place on the sheet. A PNG file stays on disk - delete it yourself.'/>
      </StackPanel>
    </Expander>
    <DockPanel LastChildFill='False' Margin='0,16,0,0'>
      <Button x:Name='btnCancel' DockPanel.Dock='Right' Content='Cancel' Margin='0' IsCancel='True'/>
      <Button x:Name='btnOk' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Take snapshot' IsDefault='True'/>
    </DockPanel>
  </StackPanel>
</Grid>";
    }
}
