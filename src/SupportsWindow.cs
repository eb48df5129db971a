/*
 * Builds the Supports tool window: a WPF layout kept as a XAML string, whose controls are filled
 * from the saved settings in the constructor and copied back into Settings by ReadSettings. Button
 * handlers call SupportsEngine to find a plan of hangers for the chosen scope, to place, delete or
 * list supports, and to export the rows. The resulting rows reach the Results grid through Fill.
 * Preview caches its plan together with a signature of the settings, and Place supports reuses
 * that plan only while the signature still matches. The family combo box lists a built-in option
 * first and then the project's families, so the combo index minus one is the index into _families.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace MEPFilterManager
{
    /// <summary>
    /// The window sets out the layout, the field state and the event handlers. Plan building,
    /// placing and deleting are passed to SupportsEngine and ToolScope. Settings, Find, Run and the
    /// other helpers used here come from ToolWindowBase.
    /// </summary>
    public class SupportsWindow : ToolWindowBase
    {
        /// <summary>
        /// The root grid has four rows: the title strip, the tab control, a log box 110 high, and a
        /// bottom bar with Close and Stop. Stop starts collapsed. Every control the code reaches
        /// through Find&lt;T&gt;(name) is declared here by its x:Name. Renaming an element here
        /// without renaming its Find call breaks that lookup. The grid columns on the Options and
        /// Results tabs are bound to the SizeRule properties UpTo and Value, and to the SupportRow
        /// properties Mark, Status, Level, Service, System, Size, RodMm and RunId.
        /// </summary>
        const string Layout = @"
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
    <Style TargetType='CheckBox'><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Margin' Value='0,0,14,0'/></Style>
    <Style TargetType='RadioButton'><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Margin' Value='0,0,12,0'/></Style>
  </Grid.Resources>
  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='110'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>

  <Border Style='{StaticResource TitleBlock}'><DockPanel><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Author'/><TextBlock Style='{StaticResource TbVal}' Text='Sam Carter'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Version'/><TextBlock Style='{StaticResource TbVal}' Text='1.5.1'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Project'/><TextBlock x:Name='tbProject' Style='{StaticResource TbVal}'/></StackPanel></Border><StackPanel Margin='16,9,16,9' VerticalAlignment='Center'><TextBlock Style='{StaticResource TbName}' Text='Supports'/><TextBlock Style='{StaticResource TbScope}' Text='Hangers along horizontal pipes, ducts and cable trays, with the rod up to the structure above'/></StackPanel></DockPanel></Border>

  <TabControl x:Name='tabs' Grid.Row='1' Margin='12,12,12,0' Padding='0' BorderThickness='0' Background='Transparent'>

    <TabItem Header='Run'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel>
          <TextBlock Style='{StaticResource H}' Text='Hangers along horizontal runs'/>
          <DockPanel Margin='0,0,0,10' LastChildFill='False'><TextBlock Style='{StaticResource Label}' Text='Look at' Width='150'/>
            <RadioButton x:Name='suScopeModel' GroupName='suScope' Content='Whole model'/>
            <RadioButton x:Name='suScopeView' GroupName='suScope' Content='Active view'/>
            <RadioButton x:Name='suScopeSel' GroupName='suScope' Content='Selection'/></DockPanel>
          <DockPanel Margin='0,0,0,10' LastChildFill='False'><TextBlock Style='{StaticResource Label}' Text='On' Width='150'/>
            <CheckBox x:Name='suPipes' Content='Pipes'/><CheckBox x:Name='suDucts' Content='Ducts'/><CheckBox x:Name='suTrays' Content='Cable trays'/></DockPanel>
          <DockPanel Margin='0,0,0,6'><TextBlock Style='{StaticResource Label}' Text='Hanger' Width='150'/>
            <ComboBox x:Name='suFamily' Width='420' HorizontalAlignment='Left' Padding='8,4'/></DockPanel>
          <TextBlock Style='{StaticResource Label}' Margin='150,0,0,14' TextWrapping='Wrap' MaxWidth='620' HorizontalAlignment='Left'
                     Text='AT rod and bar is a simple Generic Model: a bar under the run and two rods up to the structure. It needs no family and always fits. A family of this project is placed with its origin under the run and turned along it; its rod length is set only when it has a Rod Length, Hanger Length or Length parameter.'/>
          <StackPanel Orientation='Horizontal' Margin='150,0,0,0'>
            <Button x:Name='suPreview' Content='Preview'/>
            <Button x:Name='suRun' Style='{StaticResource Primary}' Content='Place supports'/>
            <Button x:Name='suDelete' Style='{StaticResource Danger}' Content='Delete AT supports'/>
          </StackPanel>
          <TextBlock x:Name='suCount' Style='{StaticResource Label}' Margin='150,12,0,0' TextWrapping='Wrap'/>
          <TextBlock Style='{StaticResource Label}' Margin='150,6,0,0' TextWrapping='Wrap'
                     Text='Preview counts and lists the hangers that would be placed and changes nothing. Place supports rebuilds the hangers of the runs it looks at and keeps their marks.'/>
        </StackPanel>
      </Border>
    </TabItem>

    <TabItem Header='Options'>
      <Border Style='{StaticResource Plain}'>
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition Width='330'/><ColumnDefinition Width='24'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
          <DockPanel>
            <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Pipe hanger spacing by size'/>
            <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
              <Button x:Name='suAdd' Style='{StaticResource Small}' Content='Add row'/>
              <Button x:Name='suRemove' Style='{StaticResource Small}' Content='Remove row'/>
              <Button x:Name='suDefaults' Style='{StaticResource Small}' Content='Reset to defaults'/>
            </WrapPanel>
            <TextBlock DockPanel.Dock='Bottom' Style='{StaticResource Label}' Margin='0,6,0,0' TextWrapping='Wrap'
                       Text='A pipe uses the first row whose size is not smaller than its nominal diameter; larger pipes use the last row. Hangers are never closer than 0.3 m.'/>
            <DataGrid x:Name='suGrid' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended' >
              <DataGrid.Columns>
                <DataGridTextColumn Header='Pipes up to (mm)' Binding='{Binding UpTo}' Width='*'/>
                <DataGridTextColumn Header='Spacing (m)' Binding='{Binding Value}' Width='*'/>
              </DataGrid.Columns>
            </DataGrid>
          </DockPanel>
          <StackPanel Grid.Column='2'>
            <TextBlock Style='{StaticResource H}' Text='Other rules'/>
            <DockPanel Margin='0,0,0,10'><TextBlock Style='{StaticResource Label}' Text='Duct spacing' Width='150'/>
              <TextBox x:Name='suDuct' Width='60' HorizontalAlignment='Left'/><TextBlock Style='{StaticResource Label}' Text='  m'/></DockPanel>
            <DockPanel Margin='0,0,0,10'><TextBlock Style='{StaticResource Label}' Text='Cable tray spacing' Width='150'/>
              <TextBox x:Name='suTray' Width='60' HorizontalAlignment='Left'/><TextBlock Style='{StaticResource Label}' Text='  m'/></DockPanel>
            <DockPanel Margin='0,0,0,10'><TextBlock Style='{StaticResource Label}' Text='First one from the end' Width='150'/>
              <TextBox x:Name='suEnd' Width='60' HorizontalAlignment='Left'/><TextBlock Style='{StaticResource Label}' Text='  m (at most half the spacing)'/></DockPanel>
            <DockPanel Margin='0,0,0,10'><TextBlock Style='{StaticResource Label}' Text='Longest rod' Width='150'/>
              <TextBox x:Name='suMaxRod' Width='60' HorizontalAlignment='Left'/><TextBlock Style='{StaticResource Label}' Text='  m; longer ones are left out and reported'/></DockPanel>
            <DockPanel Margin='0,0,0,10'><TextBlock Style='{StaticResource Label}' Text='Skip sizes under' Width='150'/>
              <TextBox x:Name='suMin' Width='60' HorizontalAlignment='Left'/><TextBlock Style='{StaticResource Label}' Text='  mm'/></DockPanel>
            <CheckBox x:Name='suSkipNone' Margin='150,4,0,0' HorizontalAlignment='Left' Content='No hanger where no structure is found above'/>
            <TextBlock Style='{StaticResource Label}' Margin='150,6,0,0' TextWrapping='Wrap'
                       Text='When not ticked, such a hanger is drawn with a 500 mm rod and flagged in the schedule.'/>
          </StackPanel>
        </Grid>
      </Border>
    </TabItem>

    <TabItem x:Name='tabResults' Header='Results'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
            <Button x:Name='suExport' Content='Export to Excel...'/>
            <Button x:Name='suShow' Content='Show selected in Revit'/>
            <Button x:Name='suList' Content='List the supports in the model'/>
            <TextBlock x:Name='suInfo' Style='{StaticResource Label}' Margin='6,0,0,0'/>
          </WrapPanel>
          <DataGrid x:Name='suRows' IsReadOnly='True' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended' >
            <DataGrid.Columns>
              <DataGridTextColumn Header='Mark' Binding='{Binding Mark}' Width='70'/>
              <DataGridTextColumn Header='Status' Binding='{Binding Status}' Width='2*'/>
              <DataGridTextColumn Header='Level' Binding='{Binding Level}' Width='100'/>
              <DataGridTextColumn Header='Service' Binding='{Binding Service}' Width='80'/>
              <DataGridTextColumn Header='System' Binding='{Binding System}' Width='2*'/>
              <DataGridTextColumn Header='Run size' Binding='{Binding Size}' Width='90'/>
              <DataGridTextColumn Header='Rod (mm)' Binding='{Binding RodMm}' Width='80'/>
              <DataGridTextColumn Header='Run Id' Binding='{Binding RunId}' Width='80'/>
            </DataGrid.Columns>
          </DataGrid>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem Header='About'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel MaxWidth='760' HorizontalAlignment='Left'>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Places hangers along the horizontal pipes, ducts and cable trays of this model (up to 5 percent slope). Straight segments of the same size on one line count as one run, also across couplings, tees and valves that sit in line; elbows, offsets and size changes end a run.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Hangers sit the end distance from each run end and never further apart than the spacing (Options tab). A short run gets one hanger in the middle; runs under 0.3 m get none. A hanger that would land on a fitting is moved onto the pipe next to it.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='The rod is measured from the top of the run, insulation included, straight up to the real underside of the floor, roof or beam above, in this model and in loaded links. Where that is more than the longest rod, no hanger is placed and the log says how many. Where nothing is found above, the hanger is either left out or drawn with a 500 mm rod and flagged, as chosen on the Options tab.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='The hanger is either the AT rod and bar, a Generic Model made as a DirectShape named AT Support (a plain solid, not a family, not for fabrication detail), or a level-based family of this project (pipe accessory, duct accessory or generic model). The family is placed on the level at or below the run with its origin at the underside of the run and its X axis along the run. The tool does not size the family to the pipe.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Running it again rebuilds the hangers of the runs it looks at and keeps their Mark for the same segment and position; hangers of other runs stay. Supports in a group or owned by another user are never touched.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Everything is placed in one Revit step named AT Tools - Supports. Stop cancels it and leaves the model as it was. To undo: use Undo in Revit after closing this window, or Delete AT supports, which removes only the supports made by this tool.'/>
        </StackPanel>
      </Border>
    </TabItem>
  </TabControl>

  <Border Grid.Row='2' Style='{StaticResource Card}' Margin='12,10,12,0' Padding='12,8'>
    <DockPanel>
      <TextBlock DockPanel.Dock='Top' Text='Log' FontWeight='SemiBold' Margin='0,0,0,4'/>
      <TextBox x:Name='tbLog' IsReadOnly='True' BorderBrush='Transparent' Background='Transparent' Padding='0'
               FontFamily='Consolas' FontSize='11.5' VerticalScrollBarVisibility='Auto' TextWrapping='Wrap'/>
    </DockPanel>
  </Border>
  <DockPanel Grid.Row='3' Margin='12,10,12,12' LastChildFill='False'>
    <Button x:Name='btnClose' DockPanel.Dock='Right' Content='Close' Margin='0' MinWidth='80'/>
    <Button x:Name='btnStop' DockPanel.Dock='Left' Style='{StaticResource Danger}' Content='Stop' Margin='0' MinWidth='80' Visibility='Collapsed'/>
  </DockPanel>
</Grid>";

        /// <summary>
        /// This is always item 0 of the hanger combo box. Family() and ReadSettings treat index 0
        /// as "no family", and they shift every later index down by one to reach _families.
        /// </summary>
        const string BuiltIn = "AT rod and bar (simple Generic Model, no family needed)";

        /// <summary>
        /// These are the project families offered as hangers. Their order matches combo items 1
        /// onwards, so item k of the combo box is _families[k - 1].
        /// </summary>
        List<FamilySymbol> _families;
        /// <summary>
        /// This is the plan built by the last Preview. Place supports reuses it once and then sets
        /// it back to null, and Delete clears it as well.
        /// </summary>
        SupportPlan _plan;
        /// <summary>
        /// This is the Signature() string taken when _plan was built. Place supports compares it
        /// with the current signature to decide whether the cached plan still fits the settings.
        /// </summary>
        string _planSignature;
        /// <summary>
        /// This field is set only by the SelectionChanged handler. That handler is attached after
        /// the initial SelectedIndex is set, so restoring the saved choice at opening never sets
        /// the flag. It stays true only while the user's last pick in the combo box was the
        /// built-in item.
        /// </summary>
        bool _userPickedBuiltIn;

        /// <summary>
        /// The constructor passes the layout, the title and a size of 1000 by 700 to the base
        /// class. It then loads every control from Settings, fills the family list, and attaches
        /// all button handlers. Each handler captures locals such as spacingGrid and combo, so
        /// those locals must be assigned before the handlers that use them.
        /// </summary>
        public SupportsWindow(UIDocument uidoc) : base(uidoc, Layout, "Supports", 1000, 700)
        {
            // The selection is counted once, when the window opens. The radio label, such as
            // "Selection (3 selected)", and its enabled state are set only here in the code shown.
            int sel = UiDoc.Selection.GetElementIds().Count;
            RadioButton scopeSel = Find<RadioButton>("suScopeSel");
            scopeSel.Content = "Selection (" + sel + " selected)";
            scopeSel.IsEnabled = sel > 0;
            // A stored scope of "selection" falls back to whole model when nothing is selected
            // now, because its radio button is disabled. "view" picks the active view option. Any
            // other value, including null, empty or unknown text, checks Whole model.
            string scope = Settings.SupportScope ?? "";
            if (scope == "selection" && sel == 0) scope = "";
            (scope == "selection" ? scopeSel
                                  : scope == "view" ? Find<RadioButton>("suScopeView")
                                                    : Find<RadioButton>("suScopeModel")).IsChecked = true;

            // The stored spacing text is parsed into SizeRule rows and added to the observable
            // collection that the grid is bound to. Edits made in the grid therefore change these
            // same objects, and ReadSettings formats them back into text.
            foreach (SizeRule rule in SizeRule.Parse(Settings.SupportPipeSpacing)) _spacing.Add(rule);
            DataGrid spacingGrid = Find<DataGrid>("suGrid");
            spacingGrid.ItemsSource = _spacing;
            Find<TextBox>("suDuct").Text = Mep.Num(Settings.SupportDuctSpacingM, 2);
            // Tray spacing and longest rod are shown through SupportsEngine helpers rather than
            // the raw setting fields. The other boxes show the stored values directly.
            Find<TextBox>("suTray").Text = Mep.Num(SupportsEngine.TraySpacingM(Settings), 2);
            Find<TextBox>("suEnd").Text = Mep.Num(Settings.SupportEndOffsetM, 2);
            Find<TextBox>("suMaxRod").Text = Mep.Num(SupportsEngine.MaxRodM(Settings), 2);
            Find<TextBox>("suMin").Text = Mep.Num(Settings.SupportMinSizeMm, 0);
            Find<CheckBox>("suSkipNone").IsChecked = Settings.SupportSkipNoStructure;
            Find<CheckBox>("suPipes").IsChecked = Settings.SupportPipes;
            Find<CheckBox>("suDucts").IsChecked = Settings.SupportDucts;
            Find<CheckBox>("suTrays").IsChecked = Settings.SupportTrays;

            // Each family is shown as "FamilyName : Name". Because item 0 is BuiltIn, the
            // positions of the families in items are one higher than in _families.
            _families = SupportsEngine.Families(Doc);
            List<string> items = new List<string>() { BuiltIn };
            items.AddRange(_families.Select(f => f.FamilyName + " : " + f.Name));
            ComboBox combo = Find<ComboBox>("suFamily");
            combo.ItemsSource = items;
            // IndexOf returns -1 when the stored name is not in the list, and for a null or empty
            // setting. Math.Max turns that -1 into 0, which selects the built-in item. For
            // example, a stored name found at position 2 selects item 2, which is _families[1].
            combo.SelectedIndex = Math.Max(0, items.IndexOf(Settings.SupportFamily ?? ""));
            // A stored family name that is not found in this project is kept here, so that
            // ReadSettings can write it back unchanged. Without this, the window would silently
            // replace it with the built-in choice. The field is empty when the stored name was
            // found or was empty.
            _familyElsewhere = !string.IsNullOrEmpty(Settings.SupportFamily) && items.IndexOf(Settings.SupportFamily) < 0
                ? Settings.SupportFamily : "";
            // This handler is attached only after the initial selection has been made, so opening
            // the window does not count as the user picking the built-in item.
            combo.SelectionChanged += delegate { _userPickedBuiltIn = combo.SelectedIndex == 0; };
            // The current number of supports in the model is shown as soon as the window opens.
            ShowCount();

            Find<Button>("suAdd").Click += delegate
            {
                // A blank row is appended and selected so that the user can type its size and
                // spacing straight away. Both cells start as empty strings.
                _spacing.Add(new SizeRule { UpTo = "", Value = "" });
                // The last item in the collection is the row just added.
                spacingGrid.SelectedItem = _spacing[_spacing.Count - 1];
            };
            Find<Button>("suRemove").Click += delegate
            {
                // Any cell still being edited is committed first. Otherwise an edit in progress
                // could be lost, or could apply to a row after it has been removed.
                spacingGrid.CommitEdit(DataGridEditingUnit.Row, true);
                // ToList takes a snapshot of the selected rows. Removing items from _spacing
                // changes the grid's SelectedItems while it is being enumerated.
                foreach (SizeRule r in spacingGrid.SelectedItems.OfType<SizeRule>().ToList()) _spacing.Remove(r);
            };
            Find<Button>("suDefaults").Click += delegate
            {
                // A pending edit is committed before the collection is cleared, so the grid is not
                // left editing a row that is gone.
                spacingGrid.CommitEdit(DataGridEditingUnit.Row, true);
                _spacing.Clear();
                // The rows come from a fresh default settings object, not from the current
                // Settings. The user's saved rows are therefore replaced in the grid, and they are
                // stored only when ReadSettings next runs.
                foreach (SizeRule r in SizeRule.Parse(ToolsSettings.Default().SupportPipeSpacing)) _spacing.Add(r);
            };

            Find<Button>("suPreview").Click += delegate
            {
                // Save runs before the plan is built, so that whatever it stores is in place when
                // FindPlan and Signature read Settings.
                Save();
                // The delegate returns the message lines for this action. On failure it returns
                // _lastProblem, which FindPlan has just filled.
                Run(delegate
                {
                    // A null plan means either a scope problem or a stop by the user. FindPlan has
                    // put the reason into _lastProblem in both cases.
                    SupportPlan plan = FindPlan();
                    if (plan == null) return _lastProblem;
                    _plan = plan;
                    // The signature is stored together with the plan, so that a later Place
                    // supports can tell whether the settings changed after this preview.
                    _planSignature = Signature();
                    Fill(plan.Rows, "Preview of the " + plan.ScopeLabel + " - nothing has been placed yet.");
                    // Only rows marked Create count as hangers to place. The other rows in
                    // plan.Rows are shown in the grid but are left out of this count and out of
                    // the rod total.
                    int create = plan.Rows.Count(r => r.Create);
                    // RodMm is summed over the created rows and divided by 1000 to give metres.
                    // For example, rods of 450 mm and 1200 mm give 1650 / 1000 = 1.65 m, which is
                    // shown to one decimal. The sentence about replacing supports is added only
                    // when RemoveCount is above zero.
                    List<string> did = new List<string> { "Preview, nothing was changed: " + create + " hanger(s) would be placed on " + plan.Runs + " run(s), total rod length "
                        + Mep.Num(plan.Rows.Where(r => r.Create).Sum(r => r.RodMm) / 1000.0, 1) + " m."
                        + (plan.RemoveCount > 0 ? " " + plan.RemoveCount + " existing AT support(s) of these runs would be replaced or removed." : "") };
                    // The plan's own notes follow the summary line in the returned messages.
                    did.AddRange(plan.Notes);
                    // The Results tab is brought forward only when there is something to show in
                    // it.
                    if (plan.Rows.Count > 0) ShowTab("tabResults");
                    return did;
                });
            };
            Find<Button>("suRun").Click += delegate
            {
                // The settings are stored before Family() and Signature() are read, so both see
                // what the controls hold at the moment of the click.
                Save();
                // The family is taken from the combo box before Run, as it stands at the time of
                // the click. It is null for the built-in rod and bar.
                FamilySymbol family = Family();
                Run(delegate
                {
                    // The previewed plan is reused only if one exists and the settings signature
                    // is unchanged since Preview. Otherwise a new plan is searched for. For
                    // example, ticking Ducts after a preview changes the SupportDucts part of the
                    // signature, so a new plan is built.
                    SupportPlan plan = (_plan != null && _planSignature == Signature()) ? _plan : FindPlan();
                    if (plan == null) return _lastProblem;
                    // The cached plan is dropped here, before placing, so it is used at most once.
                    // A second click builds a new plan from the model as it is then.
                    _plan = null;
                    // Hangers that would be removed without a replacement need an explicit OK. The
                    // dialog's default result is Cancel, so closing it or pressing Enter without
                    // choosing OK returns the "Nothing was changed" message, and Create is never
                    // called.
                    if (plan.Gone > 0 && MessageBox.Show(this, plan.Gone + " existing AT hanger(s) on the runs in this scope would be removed and not replaced: their crossing or run is gone, or it was not part of this search (for example"
                            + " an unticked host type, an unloaded link, a filtered-out size).\n\nPress Preview to see the list first.\n\nContinue and remove them?",
                            "Remove hangers that are not replaced", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                        return new List<string> { "Nothing was changed: " + plan.Gone + " existing hanger(s) would have been removed. Use Preview to see them, or widen the search." };
                    // Create receives the plan, the chosen family (null for built-in) and the
                    // window's progress and cancel callbacks. It returns the message lines for
                    // this action.
                    List<string> did = SupportsEngine.Create(Doc, plan, family, Progress, Cancelled);
                    // A first message starting with "Placed" is taken as success. Only then are
                    // the rows shown, limited to the rows whose status starts with "Placed" and
                    // the rows that were never meant to be created. In any other case the grid is
                    // emptied.
                    if (did.Count > 0 && did[0].StartsWith("Placed", StringComparison.Ordinal))
                    {
                        Fill(plan.Rows.Where(r => r.Status.StartsWith("Placed", StringComparison.Ordinal) || !r.Create).ToList(),
                            "Hangers of the last run (" + plan.ScopeLabel + ").");
                        if (_rows.Count > 0) ShowTab("tabResults");
                    }
                    else Fill(new List<SupportRow>(), "");
                    ShowCount();
                    return did;
                });
            };
            Find<Button>("suDelete").Click += delegate
            {
                // The supports are counted before asking anything. With none, the handler only
                // logs and ends without calling Run.
                int n = SupportsEngine.Count(Doc);
                if (n == 0) { Log("There are no AT supports in this model."); return; }
                // The OK/Cancel dialog must return OK, otherwise the handler ends and nothing is
                // deleted.
                if (MessageBox.Show(this, "Delete all " + n + " AT support(s) from this model?\n\nOnly the hangers made by this tool are removed. Their marks are not kept: hangers placed afterwards start a new numbering.",
                        "Delete AT supports", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                Run(delegate
                {
                    // DeleteAll assigns this through its out parameter inside the delegate given
                    // to Delete. It stays 0 if Delete never invokes that delegate.
                    int locked = 0;
                    // The first argument is the name of the Revit step that Delete uses. The third
                    // is the noun used in its messages.
                    List<string> did = Delete("AT Tools - Delete supports", delegate { return SupportsEngine.DeleteAll(Doc, out locked); }, "AT support(s)");
                    if (locked > 0) did.Add(locked + " support(s) are in a group or owned by another user - they were left.");
                    // A cached preview would refer to supports that no longer exist, so it is
                    // discarded, and the next Place supports builds a new plan.
                    _plan = null;
                    Fill(new List<SupportRow>(), "");
                    ShowCount();
                    return did;
                });
            };
            Find<Button>("suList").Click += delegate
            {
                Run(delegate
                {
                    // These rows describe the supports already in the model, not a plan, so Show
                    // and Export work on them the same way as on plan rows.
                    List<SupportRow> existing = SupportsEngine.Existing(Doc);
                    Fill(existing, "The AT supports that are in the model now.");
                    // The rod total is the sum of RodMm over all listed rows, divided by 1000 to
                    // give metres. For example, 3 rows of 800 mm each give 2.4 m.
                    return new List<string> { existing.Count == 0 ? "There are no AT supports in this model."
                        : existing.Count + " AT support(s) in the model, total rod length " + Mep.Num(existing.Sum(r => r.RodMm) / 1000.0, 1) + " m." };
                });
            };
            Find<Button>("suExport").Click += delegate
            {
                // _rows holds whatever the last Fill put in the Results grid: a preview, placed
                // hangers or the listed supports. When it is empty there is nothing to export.
                if (_rows.Count == 0) { Log("Nothing to export - run Preview or Place supports, or list the supports in the model first."); return; }
                // A null path ends the handler without writing anything.
                string path = SaveAs("Hangers");
                if (path == null) return;
                // Opened is called only after Export has returned without an exception. Any
                // exception is reported as a log line, and the window stays open.
                try { SupportsEngine.Export(path, _rows, Doc.Title); Opened(path); }
                catch (Exception e) { Log("ERROR: the file could not be written (" + e.Message + "). Close it in Excel if it is open and try again."); }
            };
            Find<Button>("suShow").Click += delegate
            {
                // Each selected row gives two ids, the support and its host run, so selecting two
                // rows passes four ids to ShowInRevit.
                ShowInRevit(Find<DataGrid>("suRows").SelectedItems.OfType<SupportRow>().SelectMany(r => new ElementId[] { r.Id, r.HostId }));
            };
        }

        /// <summary>
        /// This returns the project family chosen in the combo box, or null for the built-in rod
        /// and bar.
        /// </summary>
        FamilySymbol Family()
        {
            ComboBox combo = Find<ComboBox>("suFamily");
            // Index 0 is the built-in item and -1 means no selection, so both give null. The
            // second test keeps an index beyond the family list from throwing. For example, index
            // 3 returns _families[2].
            return combo.SelectedIndex <= 0 || combo.SelectedIndex - 1 >= _families.Count ? null : _families[combo.SelectedIndex - 1];
        }

        /// <summary>
        /// This turns the saved scope into element ids and asks SupportsEngine for a plan. It
        /// returns null with the reason in _lastProblem, so that the callers can return that list
        /// as their messages.
        /// </summary>
        SupportPlan FindPlan()
        {
            string label, problem;
            // ToolScope reports a label for the scope and, when the scope cannot be used, a
            // problem text. A non-null problem stops the search before SupportsEngine is called.
            ICollection<ElementId> ids = ToolScope.Ids(UiDoc, Settings.SupportScope, WorkView(), out label, out problem);
            if (problem != null) { _lastProblem = new List<string> { problem }; return null; }
            // The last two arguments let Find report progress and check for a stop. The boolean
            // tells it whether a project family or the built-in hanger is planned.
            SupportPlan p = SupportsEngine.Find(Doc, Settings, ids, label, Family() != null, Progress, Cancelled);
            // Once the scope has passed, a null result from Find is taken to mean the user stopped
            // the search.
            if (p == null) _lastProblem = new List<string> { "Stopped by the user - nothing was changed." };
            return p;
        }

        /// <summary>
        /// Each setting that feeds FindPlan is joined with "|" into one string, so two equal
        /// strings mean equal inputs.
        /// </summary>
        string Signature() // the plan the user looked at is only reused if the settings are unchanged
        {
            ToolsSettings s = Settings;
            // The doubles use the "R" round-trip format with the invariant culture. A small change
            // such as 3 to 3.05 therefore changes the text, and a comma decimal separator cannot
            // appear. Booleans appear as True or False. Only whether a family is chosen enters the
            // signature, not which family.
            return string.Join("|", s.SupportScope, s.SupportPipes, s.SupportDucts, s.SupportTrays, s.SupportPipeSpacing,
                s.SupportDuctSpacingM.ToString("R", CultureInfo.InvariantCulture), s.SupportTraySpacingM.ToString("R", CultureInfo.InvariantCulture),
                s.SupportEndOffsetM.ToString("R", CultureInfo.InvariantCulture), s.SupportMaxRodM.ToString("R", CultureInfo.InvariantCulture),
                s.SupportMinSizeMm.ToString("R", CultureInfo.InvariantCulture), s.SupportSkipNoStructure, Family() != null);
        }

        /// <summary>
        /// This makes rows the current result set for the grid, for Export and for Show, and sets
        /// the info text beside the buttons.
        /// </summary>
        void Fill(List<SupportRow> rows, string info)
        {
            // A null list is replaced by an empty one, so _rows.Count and the grid binding never
            // meet null.
            _rows = rows ?? new List<SupportRow>();
            Find<DataGrid>("suRows").ItemsSource = _rows;
            // With no rows the info text is cleared. Otherwise it reads, for example, "12 row(s).
            // " followed by the given text.
            Find<TextBlock>("suInfo").Text = _rows.Count == 0 ? "" : _rows.Count + " row(s). " + info;
        }

        /// <summary>
        /// This refreshes the support count on the Run tab. It is called at opening, after placing
        /// and after deleting, so the text follows the model.
        /// </summary>
        void ShowCount()
        {
            int n = SupportsEngine.Count(Doc);
            Find<TextBlock>("suCount").Text = n == 0 ? "There are no AT supports in this model yet."
                : n + " AT support(s) are in this model now.";
        }

        /// <summary>
        /// This holds the rows currently shown on the Results tab. It starts empty, so Export
        /// refuses until something has been filled.
        /// </summary>
        List<SupportRow> _rows = new List<SupportRow>();
        /// <summary>
        /// FindPlan sets this whenever it returns null. The Run delegates return it as their
        /// messages in that case.
        /// </summary>
        List<string> _lastProblem = new List<string>();
        /// <summary>
        /// This holds a stored family name that is missing from this project's list. It is kept so
        /// that ReadSettings can preserve the name, and it is empty otherwise.
        /// </summary>
        string _familyElsewhere = "";
        /// <summary>
        /// These are the pipe spacing rows edited in the Options grid. The collection object is
        /// readonly and bound once as the grid's ItemsSource. Its contents are changed in place by
        /// the Add row, Remove row and Reset to defaults buttons.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<SizeRule> _spacing = new System.Collections.ObjectModel.ObservableCollection<SizeRule>();

        /// <summary>
        /// This copies every control back into Settings, mirroring the way the constructor loaded
        /// them, so that the next opening of the window shows the same values.
        /// </summary>
        protected override void ReadSettings()
        {
            // A grid cell still being edited is committed first. Otherwise its text would not yet
            // be in the SizeRule that Format reads.
            Find<DataGrid>("suGrid").CommitEdit(DataGridEditingUnit.Row, true);
            // The rows are formatted back into the stored text. Format's second, out result is
            // discarded here.
            Settings.SupportPipeSpacing = SizeRule.Format(_spacing, out _);
            // Selection maps to "selection" and active view to "view". Whole model is stored as
            // the empty string, which the constructor reads back as Whole model.
            Settings.SupportScope = Find<RadioButton>("suScopeSel").IsChecked == true ? "selection"
                : Find<RadioButton>("suScopeView").IsChecked == true ? "view" : "";
            // 3.0 is the fallback given to Number for this box. Unlike the fields below, this
            // value is not passed through Math.Max.
            Settings.SupportDuctSpacingM = Number(Find<TextBox>("suDuct"), 3.0);
            // Math.Max raises a negative entry to 0. For example, -1 in the tray box is stored as
            // 0. The same applies to the end offset, the longest rod and the minimum size.
            Settings.SupportTraySpacingM = Math.Max(0, Number(Find<TextBox>("suTray"), 1.5));
            Settings.SupportEndOffsetM = Math.Max(0, Number(Find<TextBox>("suEnd"), 0.3));
            Settings.SupportMaxRodM = Math.Max(0, Number(Find<TextBox>("suMaxRod"), 3.0));
            Settings.SupportMinSizeMm = Math.Max(0, Number(Find<TextBox>("suMin"), 0));
            Settings.SupportSkipNoStructure = Find<CheckBox>("suSkipNone").IsChecked == true;
            Settings.SupportPipes = Find<CheckBox>("suPipes").IsChecked == true;
            Settings.SupportDucts = Find<CheckBox>("suDucts").IsChecked == true;
            Settings.SupportTrays = Find<CheckBox>("suTrays").IsChecked == true;
            ComboBox combo = Find<ComboBox>("suFamily");
            string picked = combo.SelectedItem as string;
            // A project family picked in the combo box is stored by its display name. With the
            // built-in item showing, "" is stored only if the user chose it. Otherwise
            // _familyElsewhere is stored, so a family missing from this project is kept. For
            // example, a stored family that is absent here survives the session until the user
            // explicitly picks the built-in item.
            Settings.SupportFamily = picked != null && combo.SelectedIndex > 0 ? picked
                : _userPickedBuiltIn ? "" : _familyElsewhere;
        }
    }
}
