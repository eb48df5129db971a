using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MEPFilterManager
{
    /// <summary>The checks Check model runs (ModelChecker.Run). The limits are in metres per second.</summary>
    public class CheckRequest
    {
        public bool Unassigned;
        public bool OpenEnds;
        public bool FlatDrainage;
        public bool Velocity;
        public bool NoInsulation;
        public double PipeLimit;
        public double DuctLimit;
    }

    /// <summary>"Check model": the checks to run (Request), or Clear for "Remove check colours".</summary>
    public class CheckDialog : Window
    {
        private readonly FrameworkElement _root;

        public bool Clear { get; private set; }

        public CheckRequest Request { get; private set; }

        public CheckDialog()
        {
            Title = "Check model";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 12.5;
            UseLayoutRounding = true;
            _root = (FrameworkElement)XamlReader.Parse(Layout);
            Content = _root;
            Find<Button>("btnCheck").Click += (a, b) => Check();
            Find<Button>("btnClear").Click += (a, b) => { Clear = true; DialogResult = true; };
            Find<Button>("btnCancel").Click += (a, b) => DialogResult = false;
        }

        private T Find<T>(string name) where T : FrameworkElement
        {
            return (T)_root.FindName(name);
        }

        private bool Ticked(string name)
        {
            return Find<CheckBox>(name).IsChecked == true;
        }

        private void Check()
        {
            var request = new CheckRequest
            {
                Unassigned = Ticked("cbUnassigned"), OpenEnds = Ticked("cbOpenEnds"), FlatDrainage = Ticked("cbFlat"),
                Velocity = Ticked("cbVelocity"), NoInsulation = Ticked("cbInsulation")
            };
            var hint = Find<TextBlock>("tbHint");
            hint.Visibility = Visibility.Visible;
            if (request.Velocity && (!Limit("tbPipe", out request.PipeLimit) || !Limit("tbDuct", out request.DuctLimit)))
            {
                hint.Text = "The velocity limits must be numbers above 0, in metres per second.";
                return;
            }
            Request = request;
            DialogResult = true;
        }

        private bool Limit(string name, out double value)
        {
            string text = Find<TextBox>(name).Text.Trim().Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
        }

        private const string Layout =
@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='#E3E6E8' TextElement.Foreground='#20272D'>
  <Grid.Resources>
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
  </Grid.Resources>
  <StackPanel Margin='14'>
    <TextBlock Style='{StaticResource H}' Text='Check the pipes and ducts of the active view'/>
    <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,10'
               Text='Each problem gets its colour in the active view, and the elements found are selected. Open this again and press Remove check colours when you are done.'/>
    <Border Style='{StaticResource Card}'>
      <StackPanel>
        <CheckBox x:Name='cbUnassigned' IsChecked='True' Content='Not assigned to any system (magenta)' Margin='0,0,0,8'/>
        <CheckBox x:Name='cbOpenEnds' IsChecked='True' Content='Open ends (red)' Margin='0,0,0,8'/>
        <CheckBox x:Name='cbFlat' IsChecked='True' Content='Sanitary pipes laid flat (purple)' Margin='0,0,0,8'/>
        <CheckBox x:Name='cbVelocity' IsChecked='True' Content='Velocity above the limit (light blue)'/>
        <StackPanel Orientation='Horizontal' Margin='22,6,0,8'>
          <TextBlock Style='{StaticResource Label}' Text='Pipes' Margin='0,0,6,0'/>
          <TextBox x:Name='tbPipe' Width='56' Text='3'/>
          <TextBlock Style='{StaticResource Label}' Text='m/s' Margin='6,0,18,0'/>
          <TextBlock Style='{StaticResource Label}' Text='Ducts' Margin='0,0,6,0'/>
          <TextBox x:Name='tbDuct' Width='56' Text='10'/>
          <TextBlock Style='{StaticResource Label}' Text='m/s' Margin='6,0,0,0'/>
        </StackPanel>
        <CheckBox x:Name='cbInsulation' Content='Without insulation (orange)'/>
      </StackPanel>
    </Border>
    <TextBlock x:Name='tbHint' Foreground='#A8231B' TextWrapping='Wrap' Margin='0,10,0,0' Visibility='Collapsed'/>
    <DockPanel LastChildFill='False' Margin='0,12,0,0'>
      <Button x:Name='btnClear' Content='Remove check colours' ToolTip='Take the colours of the last check off the active view'/>
      <Button x:Name='btnCancel' IsCancel='True' DockPanel.Dock='Right' Content='Cancel' Margin='0'/>
      <Button x:Name='btnCheck' IsDefault='True' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Check'/>
    </DockPanel>
  </StackPanel>
</Grid>";
    }
}
