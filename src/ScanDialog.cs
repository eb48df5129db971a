/*
 * Shows the scanned systems as a checklist and asks how elements should be matched, then returns
 * the answer through the caller's own list and a flag. The constructor parses the Layout XAML into
 * the window's content, binds the caller's SystemInfo list to the ListBox, pre-ticks the systems
 * that have at least one system name, and wires the buttons. User ticks flow back into each
 * SystemInfo's IsChecked, because a CheckBox IsChecked binding is two-way by default. The three
 * selection buttons overwrite those ticks in bulk. After ShowDialog returns, the caller reads
 * DialogResult, the IsChecked values on its list, and ByName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MEPFilterManager
{
    /// <summary>"Here is what I found, please tick what to build" dialog.</summary>
    public class ScanDialog : Window
    {
        /// <summary>
        /// Root of the tree parsed from Layout. It is kept so that FindName can reach the controls
        /// named with x:Name in the XAML, both during construction and later, when ByName is read
        /// after the dialog has closed.
        /// </summary>
        private readonly FrameworkElement _root;

        /// <summary>
        /// True only when the System Name option is selected. IsChecked is a nullable bool, so
        /// comparing it with true turns an unset state into false. The two radio buttons share a
        /// parent and have no GroupName, so WPF keeps them mutually exclusive. Because rbType
        /// starts checked, a dialog closed without touching them reports false, which means
        /// matching by System Type.
        /// </summary>
        public bool ByName => ((RadioButton)_root.FindName("rbName")).IsChecked == true;

        /// <summary>
        /// The list must not be null, since the constructor enumerates it straight away. It is
        /// bound by reference rather than copied, so the dialog edits the caller's SystemInfo
        /// objects directly. The item template reads Brush, Name and Detail, and the selection
        /// rules read SystemNames and write IsChecked.
        /// </summary>
        public ScanDialog(List<SystemInfo> systems)
        {
            // Only the caption is set in code; the heading and the explanation shown inside the
            // window come from the XAML.
            Title = "Scan project systems";
            // The list fills whatever height is left after the two top text blocks, the option
            // card and the button row are docked. The minimums stop the window from shrinking
            // below 480 by 420, where the wrapped option text and the five buttons would crowd out
            // the list.
            Width = 620;
            Height = 640;
            MinWidth = 480;
            MinHeight = 420;
            // CenterOwner only has something to centre on when the caller sets Owner before
            // showing the dialog.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Keeps the modal dialog from getting its own taskbar button, so it reads as part of
            // the window that opened it.
            ShowInTaskbar = false;
            // This font and the size below are inherited by the parsed content, except where
            // styles in Layout such as H, TbName, TbVal and TabItem switch to the TitleFont
            // resource or set their own size.
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 12.5;
            // Layout rounding puts edges on whole pixels. This keeps the 1-pixel hairlines drawn
            // by the Card style and the button borders sharp instead of smeared across two pixels.
            UseLayoutRounding = true;
            // XamlReader.Parse builds the tree at run time from the string. Its styles live in the
            // root Grid's resources, so they apply only inside this window. Malformed XAML, or a
            // root that is not a FrameworkElement, makes the constructor throw before any button
            // is wired.
            _root = (FrameworkElement)XamlReader.Parse(Layout);
            // Installing the tree as Content is what displays it. Named elements are still looked
            // up through _root, because the names were registered in the namescope created for the
            // parsed root.
            Content = _root;
            // The row template draws each item's Brush as a small swatch, shows Name and Detail as
            // one-way text, and binds the CheckBox to IsChecked. This ListBox is therefore both
            // the display and the input for the selection.
            var list = (ListBox)_root.FindName("lst");
            // Shared by the initial selection and by the Only systems in use, Check all and
            // Uncheck all buttons. It overwrites every system's IsChecked with the rule's result,
            // discarding any manual ticks, then clears and resets ItemsSource. Assigning the same
            // list again would leave the property value unchanged, so WPF would keep the old rows.
            // Going through null forces the rows to be rebuilt from the current IsChecked values,
            // even when SystemInfo raises no change notification.
            System.Action<System.Func<SystemInfo, bool>> check = rule =>
            {
                // Under the in-use rule, a system type with two system names is ticked and one
                // with an empty SystemNames list is unticked. The Check all and Uncheck all rules
                // ignore the item entirely.
                foreach (SystemInfo s in systems) s.IsChecked = rule(s);
                list.ItemsSource = null;
                // The same instance goes back in, so the caller's list stays the single place
                // where the selection is held.
                list.ItemsSource = systems;
            };
            // Sets the starting ticks and gives the ListBox its first ItemsSource, so it must run
            // after list has been found. The handlers wired next reuse the same helper. OK and
            // Cancel set DialogResult, which closes a dialog shown with ShowDialog. Enter and
            // Escape reach those two buttons through IsDefault and IsCancel.
            check(s => s.SystemNames.Count > 0);
            ((Button)_root.FindName("btnUsed")).Click += (a, b) => check(s => s.SystemNames.Count > 0);
            ((Button)_root.FindName("btnAll")).Click += (a, b) => check(s => true);
            ((Button)_root.FindName("btnNone")).Click += (a, b) => check(s => false);
            ((Button)_root.FindName("btnOk")).Click += (a, b) => DialogResult = true;
            ((Button)_root.FindName("btnCancel")).Click += (a, b) => DialogResult = false;
        }

        // Styled like the Revit interface, not like a default WPF form.
        // "on paper": every panel is a sheet of drawing paper on the board,
        // and a group is a folder-tab that borrows that same sheet.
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
    </Style></Grid.Resources>
  <DockPanel Margin='14'>
    <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Systems found in this project' Margin='0,0,0,4'/>
    <TextBlock DockPanel.Dock='Top' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,10'
               Text='One filter is created per checked system type, in a new template for ducts and one for pipes. Colours are taken from the system type when it has one.'/>
    <DockPanel DockPanel.Dock='Bottom' LastChildFill='False' Margin='0,12,0,0'>
      <Button x:Name='btnCancel' IsCancel='True' DockPanel.Dock='Right' Content='Cancel' Margin='0'/>
      <Button x:Name='btnOk' IsDefault='True' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Create templates'/>
      <Button x:Name='btnUsed' Style='{StaticResource Small}' Content='Only systems in use'/>
      <Button x:Name='btnAll' Style='{StaticResource Small}' Content='Check all'/>
      <Button x:Name='btnNone' Style='{StaticResource Small}' Content='Uncheck all'/>
    </DockPanel>
    <Border DockPanel.Dock='Bottom' Style='{StaticResource Card}' Margin='0,10,0,0'>
      <StackPanel>
        <TextBlock Text='Match elements by' FontWeight='SemiBold' Margin='0,0,0,8'/>
        <RadioButton x:Name='rbType' IsChecked='True'>
          <TextBlock TextWrapping='Wrap' Text='System Type - exact and stays correct when systems are added. Colours pipes, ducts, fittings and accessories only.'/>
        </RadioButton>
        <RadioButton x:Name='rbName' Margin='0,8,0,0'>
          <TextBlock TextWrapping='Wrap' Text='System Name - also colours sprinklers, equipment, fixtures and air terminals. Uses the system names that exist now, so scan again after adding or renaming systems.'/>
        </RadioButton>
      </StackPanel>
    </Border>
    <Border Style='{StaticResource Card}' Padding='4'>
      <ListBox x:Name='lst' BorderThickness='0' Background='Transparent' ItemContainerStyle='{StaticResource ViewRow}'>
        <ListBox.ItemTemplate>
          <DataTemplate>
            <CheckBox IsChecked='{Binding IsChecked}'>
              <StackPanel Orientation='Horizontal'>
                <Border Width='24' Height='12' CornerRadius='3' Margin='2,0,8,0' Background='{Binding Brush}' BorderBrush='#59636C' BorderThickness='1'/>
                <TextBlock><Run Text='{Binding Name, Mode=OneWay}'/><Run Text='   '/><Run Text='{Binding Detail, Mode=OneWay}' Foreground='#59636C' FontSize='11'/></TextBlock>
              </StackPanel>
            </CheckBox>
          </DataTemplate>
        </ListBox.ItemTemplate>
      </ListBox>
    </Border>
  </DockPanel>
</Grid>";
    }
}
