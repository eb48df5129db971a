/*
 * Builds the Temp Section settings window from XAML markup parsed at run time, loads it from a
 * SectionSettings object, and on Save writes the edited values back into that same object before
 * calling its Save method. The constructor parses the markup, fills the controls, and wires the
 * buttons and checkboxes. Controls are never held in fields: each step looks its control up by
 * x:Name through the parsed root. The Save button runs Read, which checks the five millimetre
 * fields one at a time with Number, and then calls SectionSettings.Save; the window closes only
 * when both succeed. Enable keeps two dependent controls greyed out while the option they depend
 * on is off.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MEPFilterManager
{
    /// <summary>
    /// The settings window of the temporary section.
    /// </summary>
    public class SectionSettingsDialog : Window
    {
        /// <summary>
        /// Spliced into Layout once for each millimetre row. It closes the preceding TextBox tag
        /// with an 80-wide, right-aligned box, then opens the "mm" TextBlock in column 2 and leaves
        /// Grid.Row open, so the next literal must start with the row digit and the closing quote.
        /// For example, the depth row becomes a TextBox tag ending Width='80'
        /// HorizontalAlignment='Left' TextAlignment='Right'/&gt;, followed by &lt;TextBlock
        /// Grid.Column='2' Grid.Row='0' Style=... Text='mm'/&gt;. Changing the quotes or the
        /// attribute order here breaks all five rows together.
        /// </summary>
        private const string Field = "' Width='80' HorizontalAlignment='Left' TextAlignment='Right'/>" +
            "<TextBlock Grid.Column='2' Grid.Row='";

        // ---- Layout ---------------------------------------------------------------
        private const string Layout =
@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='#E3E6E8' TextElement.Foreground='#20272D'>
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
    </Style>
    <Style TargetType='CheckBox'><Setter Property='Margin' Value='0,0,0,8'/></Style>
  </Grid.Resources>
  <DockPanel Margin='16'>
    <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Temp Section settings' Margin='0,0,0,4'/>
    <TextBlock DockPanel.Dock='Top' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,12'
               Text='These apply to every temporary section you create on this computer. Sections that already exist do not change.'/>
    <DockPanel DockPanel.Dock='Bottom' LastChildFill='False' Margin='0,12,0,0'>
      <Button x:Name='btnCancel' DockPanel.Dock='Right' Content='Cancel' Margin='0'/>
      <Button x:Name='btnOk' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Save settings'/>
      <Button x:Name='btnReset' DockPanel.Dock='Left' Style='{StaticResource Small}' Content='Restore defaults'/>
    </DockPanel>
    <TextBlock x:Name='tbHint' DockPanel.Dock='Bottom' TextWrapping='Wrap' Margin='0,10,0,0' Visibility='Collapsed'/>
    <TabControl Height='330'>
      <TabItem Header='Section box'>
        <StackPanel>
          <Grid>
            <Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
            <Grid.RowDefinitions><RowDefinition Height='32'/><RowDefinition Height='32'/><RowDefinition Height='32'/><RowDefinition Height='32'/><RowDefinition Height='32'/></Grid.RowDefinitions>
            <TextBlock Grid.Row='0' VerticalAlignment='Center' Text='Depth shown behind the section line'/>
            <TextBox x:Name='tbDepth' Grid.Column='1' Grid.Row='0' VerticalAlignment='Center" + Field +
@"0' Style='{StaticResource Label}' Text='mm' Margin='6,0,0,0'/>
            <TextBlock Grid.Row='1' VerticalAlignment='Center' Text='Shown below the level of the plan'/>
            <TextBox x:Name='tbBelow' Grid.Column='1' Grid.Row='1' VerticalAlignment='Center" + Field +
@"1' Style='{StaticResource Label}' Text='mm' Margin='6,0,0,0'/>
            <CheckBox x:Name='cbNext' Grid.Row='2' VerticalAlignment='Center' Margin='0' Content='Stop above the next level up, by'/>
            <TextBox x:Name='tbAboveNext' Grid.Column='1' Grid.Row='2' VerticalAlignment='Center" + Field +
@"2' Style='{StaticResource Label}' Text='mm' Margin='6,0,0,0'/>
            <TextBlock Grid.Row='3' VerticalAlignment='Center' Text='Height above the level of the plan'/>
            <TextBox x:Name='tbHeight' Grid.Column='1' Grid.Row='3' VerticalAlignment='Center" + Field +
@"3' Style='{StaticResource Label}' Text='mm' Margin='6,0,0,0'/>
            <TextBlock Grid.Row='4' VerticalAlignment='Center' Text='Section through element: space on each side'/>
            <TextBox x:Name='tbMargin' Grid.Column='1' Grid.Row='4' VerticalAlignment='Center" + Field +
@"4' Style='{StaticResource Label}' Text='mm' Margin='6,0,0,0'/>
          </Grid>
          <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,2,0,12'
                     Text='The height is used when there is no level above the plan, or when the next-level option is off. A section through an element is at least 2 m wide.'/>
          <CheckBox x:Name='cbFilters' Content='Copy the view filters of the plan to the section'/>
          <CheckBox x:Name='cbMatch' Content='Use the scale, phase and phase filter of the plan'/>
        </StackPanel>
      </TabItem>
      <TabItem Header='Alignment'>
        <StackPanel>
          <CheckBox x:Name='cbAlign' Content='Square the two-point line to the duct, pipe, cable tray or conduit it crosses'/>
          <CheckBox x:Name='cbWalls' Margin='22,0,0,8' Content='With no run near the line, square it to walls and grids'/>
          <CheckBox x:Name='cbLinks' Content='Also use the ducts, pipes and walls of linked models'/>
          <CheckBox x:Name='cbFlip' Content='Section through element looks down or left instead of up or right'/>
          <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,6,0,0'
                     Text='The first point you pick never moves. The line turns to be exactly square to the run it crosses nearest its middle, or exactly parallel to it when you draw within 45 degrees of the run. With no run crossed, the nearest one within 3 m is used, then walls, then grids. With nothing near, a line drawn within 10 degrees of horizontal or vertical on screen is squared to the view. The dashed preview always shows the line that will be created, and a note next to it says what it is square to.'/>
        </StackPanel>
      </TabItem>
      <TabItem Header='About'>
        <StackPanel>
          <TextBlock Style='{StaticResource H}' Text='Temp Section' Margin='0,0,0,6'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='A quick look at the model from the side, without leaving section views behind in the project.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Temp Section: in a floor or ceiling plan pick the two ends of the section line. The section looks towards the shaded side of the preview.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Section through element: click a duct, pipe, cable tray, conduit or wall. The cut is made at that point, square to the element and sized to it. Selecting one such element before starting Temp Section does the same on that element.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='The view is named TEMP Section with a number. It is deleted when you close its tab, and closed ones are removed before every save and sync. To keep a section, rename it.'/>
          <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap' Text='AT Tools 1.5.1 - developed by Jordan Vale.'/>
          <TextBlock x:Name='tbFile' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,4,0,0'/>
        </StackPanel>
      </TabItem>
    </TabControl>
  </DockPanel>
</Grid>";

        // ---- State ------------------------------------------------------------------
        private readonly SectionSettings _settings;
        /// <summary>
        /// Root of the tree parsed from Layout. Its name scope holds every x:Name in the markup, so
        /// every Find call depends on it. It is set once in the constructor before any lookup runs.
        /// </summary>
        private readonly FrameworkElement _root;

        /// <summary>
        /// A null argument gives a dialog that edits a fresh default SectionSettings. A non-null
        /// argument is edited in place, so the caller's object holds the new values once Read
        /// succeeds.
        /// </summary>
        public SectionSettingsDialog(SectionSettings settings)
        {
            _settings = settings ?? new SectionSettings();
            Title = "Temp Section Settings";
            Width = 540;
            // Only the height follows the content. Showing the hint text under the tabs therefore
            // makes the window taller instead of clipping it, while the width stays at 540.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12.5;
            UseLayoutRounding = true;

            // The markup has to be parsed and assigned before any Find call, because every name
            // lookup goes through _root.
            _root = (FrameworkElement)System.Windows.Markup.XamlReader.Parse(Layout);
            Content = _root;
            // The hint uses the value passed to Ui.B here, which is the same value as the Danger
            // button style's foreground and the failed-field border set in Number.
            Find<TextBlock>("tbHint").Foreground = Ui.B("#A8231B");
            // Display only: the About page shows LocalJson.Folder combined with section.json. The
            // dialog itself never opens this path.
            Find<TextBlock>("tbFile").Text = "Settings file: " +
                Path.Combine(LocalJson.Folder, "section.json");
            // Setting IsChecked from code does not raise Click. Fill therefore calls Enable
            // itself, and it can safely run before the Click handlers below are attached.
            Fill(_settings);
            // Click fires only when the user toggles the box. One handler is shared by both
            // checkboxes, and it recomputes both dependent states each time.
            RoutedEventHandler changed = delegate { Enable(); };
            Find<CheckBox>("cbNext").Click += changed;
            Find<CheckBox>("cbAlign").Click += changed;
            // Restoring defaults only refills the controls from a new SectionSettings. Nothing
            // reaches _settings or storage until Save settings passes Read, so Cancel after a
            // reset still leaves the stored values as they were.
            Find<Button>("btnReset").Click += delegate
            {
                Fill(new SectionSettings());
                // Clears any earlier validation message, because the refilled values come from the
                // defaults rather than from the user's input.
                Hint(null);
            };
            Button ok = Find<Button>("btnOk");
            // IsDefault lets Enter in any field run the same validate-and-save path as clicking
            // the button.
            ok.IsDefault = true;
            ok.Click += delegate
            {
                // Read stops at the first invalid field and has already shown the hint and moved
                // focus there, so the window simply stays open.
                if (!Read())
                    return;
                string message;
                // _settings already holds the new values at this point. If Save fails, the window
                // stays open showing the message Save returned, and the user can retry or cancel.
                if (!_settings.Save(out message))
                {
                    Hint("The settings could not be saved: " + message);
                    return;
                }
                // For a window opened with ShowDialog, setting DialogResult closes it and becomes
                // the value ShowDialog returns. It is set only after both validation and saving
                // succeed.
                DialogResult = true;
            };
            Button cancel = Find<Button>("btnCancel");
            // IsCancel maps Esc to this button, so Esc and Cancel both close with a false result.
            cancel.IsCancel = true;
            cancel.Click += delegate { DialogResult = false; };
        }

        /// <summary>
        /// Every lookup goes through the name scope of the parsed root. A name that does not match
        /// an x:Name in Layout gives null, which the cast passes through, so the name strings here
        /// and in the markup must stay in step.
        /// </summary>
        private T Find<T>(string name) where T : FrameworkElement
        {
            return (T)_root.FindName(name);
        }

        /// <summary>
        /// Copies every setting into its control, with millimetre values formatted by Text so that
        /// Number can parse them back in the same culture. It is used both for the initial load and
        /// for Restore defaults, and it does not reset field borders left marked by an earlier
        /// failed check.
        /// </summary>
        private void Fill(SectionSettings s)
        {
            Find<TextBox>("tbDepth").Text = Text(s.DepthMm);
            Find<TextBox>("tbBelow").Text = Text(s.BelowMm);
            Find<TextBox>("tbAboveNext").Text = Text(s.AboveNextLevelMm);
            Find<TextBox>("tbHeight").Text = Text(s.HeightMm);
            Find<TextBox>("tbMargin").Text = Text(s.SideMarginMm);
            Find<CheckBox>("cbNext").IsChecked = s.TopFromNextLevel;
            Find<CheckBox>("cbFilters").IsChecked = s.CopyFilters;
            Find<CheckBox>("cbMatch").IsChecked = s.MatchPlan;
            Find<CheckBox>("cbAlign").IsChecked = s.Align;
            Find<CheckBox>("cbWalls").IsChecked = s.AlignWalls;
            Find<CheckBox>("cbLinks").IsChecked = s.UseLinks;
            Find<CheckBox>("cbFlip").IsChecked = s.FlipElementLook;
            // Brings the enabled states in line with the checkboxes just set, since setting
            // IsChecked from code raises no Click.
            Enable();
        }

        /// <summary>
        /// The next-level offset is editable only while cbNext is checked, and the walls option
        /// only while cbAlign is checked. A null (indeterminate) IsChecked counts as off. Disabling
        /// only greys a control out: Read still parses and stores tbAboveNext and cbWalls, so an
        /// invalid offset blocks saving even while its box is disabled.
        /// </summary>
        private void Enable()
        {
            Find<TextBox>("tbAboveNext").IsEnabled = Find<CheckBox>("cbNext").IsChecked == true;
            Find<CheckBox>("cbWalls").IsEnabled = Find<CheckBox>("cbAlign").IsChecked == true;
        }

        /// <summary>
        /// Validates all five numbers before writing anything. If any check fails, _settings is
        /// left untouched and false is returned; otherwise every field is copied in and true is
        /// returned.
        /// </summary>
        private bool Read()
        {
            // Clears the previous message first, so a run that succeeds leaves no stale hint
            // behind.
            Hint(null);
            double depth, below, above, height, margin;
            // The || chain stops at the first failure, so only one field is marked and focused per
            // attempt, in screen order. Lower bounds are 50 for depth, 300 for height and 0 for
            // the rest, with 100000 as the upper bound for all. For example, 25 typed in the depth
            // field stops here with the hint "Depth: type a number from 50 to 100000 mm."
            if (!Number("tbDepth", "Depth", 50, out depth) ||
                !Number("tbBelow", "Shown below the level", 0, out below) ||
                !Number("tbAboveNext", "Stop above the next level", 0, out above) ||
                !Number("tbHeight", "Height", 300, out height) ||
                !Number("tbMargin", "Space on each side", 0, out margin))
                return false;
            _settings.DepthMm = depth;
            _settings.BelowMm = below;
            _settings.AboveNextLevelMm = above;
            _settings.HeightMm = height;
            _settings.SideMarginMm = margin;
            // Checkboxes are stored as strict true tests, so an indeterminate box is saved as
            // false.
            _settings.TopFromNextLevel = Find<CheckBox>("cbNext").IsChecked == true;
            _settings.CopyFilters = Find<CheckBox>("cbFilters").IsChecked == true;
            _settings.MatchPlan = Find<CheckBox>("cbMatch").IsChecked == true;
            _settings.Align = Find<CheckBox>("cbAlign").IsChecked == true;
            _settings.AlignWalls = Find<CheckBox>("cbWalls").IsChecked == true;
            _settings.UseLinks = Find<CheckBox>("cbLinks").IsChecked == true;
            _settings.FlipElementLook = Find<CheckBox>("cbFlip").IsChecked == true;
            return true;
        }

        /// <summary>
        /// Parses one millimetre field and returns true only for a number in the range min to
        /// 100000, bounds included. It then recolours the field's border: the failure colour on
        /// failure, and on success the same value as the TextBox style's default border, which
        /// clears a mark left by an earlier attempt.
        /// </summary>
        private bool Number(string field, string label, double min, out double value)
        {
            TextBox box = Find<TextBox>(field);
            // Leading and trailing spaces are ignored. Empty or blank text fails both parses below
            // and is rejected.
            string text = box.Text.Trim();
            // The current culture is tried first and the invariant culture second.
            // NumberStyles.Float does not allow thousands separators, so in a culture whose
            // decimal mark is a comma, "12,5" parses as 12.5 on the first try, and "12.5" fails it
            // and parses as 12.5 on the second. In a culture whose decimal mark is a point, "12,5"
            // fails both. Text that parses as NaN fails the comparisons, and infinity fails the
            // upper bound.
            bool ok = (double.TryParse(text, NumberStyles.Float,
                           CultureInfo.CurrentCulture, out value) ||
                       double.TryParse(text, NumberStyles.Float,
                           CultureInfo.InvariantCulture, out value))
                      && value >= min && value <= 100000;
            box.BorderBrush = Ui.B(ok ? "#AEB6BD" : "#A8231B");
            if (!ok)
            {
                // The bounds are formatted with Text, so 300 appears as "300" and 100000 as
                // "100000", with no group separators.
                Hint(label + ": type a number from " + Text(min) + " to " + Text(100000) + " mm.");
                // The failing box may be on a page that is not currently shown. Selecting its tab
                // first puts the field on the visible page before focus moves to it.
                TabItem page = PageOf<TabItem>(box);
                if (page != null)
                    page.IsSelected = true;
                box.Focus();
            }

            return ok;
        }

        /// <summary>
        /// Walks up the logical tree starting from the element itself and returns the first node of
        /// type T, or null if the root is passed without a match. Here it finds the TabItem that
        /// holds a text box.
        /// </summary>
        private static T PageOf<T>(FrameworkElement element) where T : class
        {
            DependencyObject parent = element;
            while (parent != null && !(parent is T))
                parent = LogicalTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// Formats millimetres in the current culture with at most two decimals and no group
        /// separators. For example, 1250.456 becomes "1250.46" and 300 becomes "300"; in a
        /// comma-decimal culture, 12.5 becomes "12,5", which Number reads back through its first
        /// parse.
        /// </summary>
        private static string Text(double mm)
        {
            return mm.ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Null or empty text collapses the hint so it takes no space, and any other text shows it.
        /// Because the window sizes its height to the content, showing or hiding the hint changes
        /// the window's height.
        /// </summary>
        private void Hint(string text)
        {
            TextBlock hint = Find<TextBlock>("tbHint");
            hint.Text = text ?? "";
            hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
