/*
 * Builds the View Manager window from a XAML string parsed at run time, looks up its controls by
 * name, and wires each tab to the engine classes that change the Revit document. The settings
 * object loaded from ConfigStore is shared by every tab. Controls are filled from it at start-up,
 * ReadSettings copies them back before each action, and the object is saved again when the window
 * closes. The tick boxes in the Views tab are the one selection that the Apply, Sheets and Project
 * Browser actions all read. Every document change goes through Run, which blocks re-entry, shows a
 * working message and puts the engine's returned lines into the results box. The setup methods
 * must run in the constructor's order, because the last one sets the flag that lets settings be
 * read back and previews be drawn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace MEPFilterManager
{
    /// <summary>
    /// View Manager. Reads the filter templates Filter Manager already made and turns them
    /// into a working set of views:
    ///   1. Templates  - one view template per filter template and view type, with Revit's
    ///                   filters and colours, detail level, scale, discipline, and the rest of
    ///                   the model halftoned or hidden.
    ///   2. Views      - bulk apply a view template, or take it off, to the views you pick.
    ///   3. Sheets     - one sheet per checked view, title block fitted to the view.
    ///   4. Project Browser - a parameter Revit's browser organization groups by, per view.
    ///   5. Worksets   - every element caught by a filter template moved to its system's
    ///                   workset, created on demand.
    /// </summary>
    public class ViewManagerWindow : Window
    {
        /// <summary>
        /// Every x:Name in this markup is looked up by Find, so renaming a control here without
        /// changing the matching string in the code makes Find return null and the first use throw.
        /// Attributes use single quotes so the markup fits in a verbatim C# string without
        /// escaping. A tooltip or text that starts with {} uses the XAML escape, so text such as
        /// {template} is shown literally and not parsed as a markup extension. The outer grid has
        /// four rows: title strip, tabs, a results panel 120 units high, and the Close button row.
        /// </summary>
        private const string Layout = @"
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
  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='120'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>

  <Border Style='{StaticResource TitleBlock}'><DockPanel><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Author'/><TextBlock Style='{StaticResource TbVal}' Text='Sam Carter'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Version'/><TextBlock Style='{StaticResource TbVal}' Text='1.5.1'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Project'/><TextBlock x:Name='tbProject' Style='{StaticResource TbVal}'/></StackPanel></Border><StackPanel Margin='16,9,16,9' VerticalAlignment='Center'><TextBlock Style='{StaticResource TbName}' Text='View Manager'/><TextBlock Style='{StaticResource TbScope}' Text='View templates per system, then views, sheets, browser folders and worksets from them'/></StackPanel></DockPanel></Border>

  <TabControl x:Name='tabs' Grid.Row='1' Margin='12,12,12,0' Padding='0' BorderThickness='0' Background='Transparent'>
    <TabItem Header='View templates'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <DockPanel DockPanel.Dock='Left' Width='240' Margin='0,0,14,0'>
            <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Filter templates'/>
            <TextBlock DockPanel.Dock='Top' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,8'
                       Text='One view template is made for each ticked template and view type. Filters and colours come from Filter Manager.'/>
            <StackPanel DockPanel.Dock='Bottom' Orientation='Horizontal' Margin='0,6,0,0'>
              <Button x:Name='btnTplAll' Style='{StaticResource Small}' Content='Tick all'/>
              <Button x:Name='btnTplNone' Style='{StaticResource Small}' Content='Untick all'/>
            </StackPanel>
            <TextBlock x:Name='tbTplEmpty' DockPanel.Dock='Top' TextWrapping='Wrap' Margin='0,0,0,8' Visibility='Collapsed'
                       Text='There are no filter templates yet. Open Filter Manager, make or scan the templates for your systems, then come back here.'/>
            <ListBox x:Name='lstTpl' BorderThickness='1' BorderBrush='{StaticResource Line}' ItemContainerStyle='{StaticResource ViewRow}'>
              <ListBox.ItemTemplate><DataTemplate><CheckBox Content='{Binding Name}' IsChecked='{Binding IsChecked}'/></DataTemplate></ListBox.ItemTemplate>
            </ListBox>
          </DockPanel>
          <StackPanel>
            <TextBlock Style='{StaticResource H}' Text='Settings'/>
            <DockPanel Margin='0,0,0,10'>
              <TextBlock Style='{StaticResource Label}' Text='Name' Width='120'/>
              <TextBox x:Name='tbPattern' ToolTip='{}{template} becomes the filter template name and {type} becomes Plan, RCP, 3D or Section, e.g. AT - Drainage - Plan. A view template with that name is updated, not duplicated.'/>
            </DockPanel>
            <DockPanel Margin='0,0,0,10'>
              <TextBlock Style='{StaticResource Label}' Text='View types' Width='120'/>
              <StackPanel Orientation='Horizontal'>
                <CheckBox x:Name='cbPlan' Content='Floor plan' Margin='0,0,16,0'/>
                <CheckBox x:Name='cbRcp' Content='Ceiling plan' Margin='0,0,16,0'/>
                <CheckBox x:Name='cb3d' Content='3D' Margin='0,0,16,0'/>
                <CheckBox x:Name='cbSection' Content='Section'/>
              </StackPanel>
            </DockPanel>
            <DockPanel Margin='0,0,0,10'>
              <TextBlock Style='{StaticResource Label}' Text='Detail level' Width='120'/>
              <ComboBox x:Name='cmbDetail' Width='160' HorizontalAlignment='Left' Padding='8,4' ToolTip='Detail level the view template sets on its views.'/>
            </DockPanel>
            <DockPanel Margin='0,0,0,10'>
              <TextBlock Style='{StaticResource Label}' Text='Scale  1 :' Width='120'/>
              <ComboBox x:Name='cmbScale' Width='160' HorizontalAlignment='Left' Padding='8,4' IsEditable='True' ToolTip='Pick a scale or type your own number. Not used for 3D.'/>
            </DockPanel>
            <DockPanel Margin='0,0,0,10'>
              <TextBlock Style='{StaticResource Label}' Text='Discipline' Width='120'/>
              <ComboBox x:Name='cmbDiscipline' Width='160' HorizontalAlignment='Left' Padding='8,4'/>
            </DockPanel>
            <DockPanel Margin='0,0,0,10'>
              <TextBlock Style='{StaticResource Label}' Text='Other systems' Width='120'/>
              <ComboBox x:Name='cmbOthers' Width='160' HorizontalAlignment='Left' Padding='8,4'
                        ToolTip='How the systems of the other filter templates look in this view template: shown as they are, greyed (halftone) or hidden.'/>
            </DockPanel>
            <CheckBox x:Name='cbArch' Margin='120,0,0,16' Content='Halftone architecture and structure (walls, floors, doors, columns, framing...)'/>
            <StackPanel Orientation='Horizontal' Margin='120,0,0,0'>
              <Button x:Name='btnCreate' Style='{StaticResource Primary}' Content='Create or update view templates' ToolTip='Makes one view template per ticked filter template and view type. Run it again after changing filters or settings: existing AT view templates are updated, filters you added by hand stay.'/>
            </StackPanel>
          </StackPanel>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem Header='Views'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <DockPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
            <Button x:Name='btnRemoveTpl' DockPanel.Dock='Right' Content='Remove template' Margin='0' ToolTip='Takes the view template off the checked views. The views keep the look they have now.'/>
            <Button x:Name='btnApply' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Apply to checked views' ToolTip='Sets the chosen view template on every checked view. Views of another kind than the template are skipped.'/>
            <ComboBox x:Name='cmbTemplate' DockPanel.Dock='Right' Width='240' Padding='8,4' Margin='0,0,8,0' DisplayMemberPath='Name'/>
            <TextBlock DockPanel.Dock='Right' Style='{StaticResource Label}' Text='View template' Margin='0,0,8,0'/>
            <Grid Width='220' HorizontalAlignment='Left'>
              <TextBox x:Name='tbSearch'/>
              <TextBlock Text='Search views, levels, templates...' Foreground='{StaticResource Muted}' Margin='9,0,0,0' VerticalAlignment='Center' IsHitTestVisible='False'>
                <TextBlock.Style>
                  <Style TargetType='TextBlock'>
                    <Setter Property='Visibility' Value='Collapsed'/>
                    <Style.Triggers><DataTrigger Binding='{Binding Text, ElementName=tbSearch}' Value=''><Setter Property='Visibility' Value='Visible'/></DataTrigger></Style.Triggers>
                  </Style>
                </TextBlock.Style>
              </TextBlock>
            </Grid>
          </DockPanel>
          <StackPanel DockPanel.Dock='Bottom' Orientation='Horizontal' Margin='0,8,0,0'>
            <Button x:Name='btnCheckListed' Style='{StaticResource Small}' Content='Check listed' ToolTip='Tick every view in the list (after a search: only the views found).'/>
            <Button x:Name='btnCheckSelected' Style='{StaticResource Small}' Content='Check selected rows' ToolTip='Tick the highlighted rows. Use Shift or Ctrl to highlight several.'/>
            <Button x:Name='btnUncheck' Style='{StaticResource Small}' Content='Uncheck all'/>
            <TextBlock x:Name='tbViewCount' Style='{StaticResource Label}' Margin='8,0,0,0'/>
            <TextBlock Style='{StaticResource Label}' Margin='16,0,0,0' Text='Double-click a view to open it (closes this window).'/>
            <Button x:Name='btnExportViews' Style='{StaticResource Small}' Content='Export to Excel' Margin='16,0,0,0' ToolTip='Save the listed views with their type, level, view template and sheet as an .xlsx file.'/>
          </StackPanel>
          <Border BorderBrush='{StaticResource Line}' BorderThickness='1' CornerRadius='0' ClipToBounds='True'>
            <DataGrid x:Name='dgViews' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26'
                      BorderThickness='0' IsReadOnly='True' SelectionMode='Extended'>
              <DataGrid.Columns>
                <DataGridTemplateColumn Width='36' CanUserResize='False' SortMemberPath='IsChecked'>
                  <DataGridTemplateColumn.CellTemplate><DataTemplate>
                    <CheckBox IsChecked='{Binding IsChecked, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' VerticalAlignment='Center' Tag='viewTick'/>
                  </DataTemplate></DataGridTemplateColumn.CellTemplate>
                </DataGridTemplateColumn>
                <DataGridTextColumn Header='View' Binding='{Binding Name}' Width='3*'/>
                <DataGridTextColumn Header='Type' Binding='{Binding Kind}' Width='120'/>
                <DataGridTextColumn Header='Level' Binding='{Binding Level}' Width='140'/>
                <DataGridTextColumn Header='View template' Binding='{Binding Template}' Width='2*'/>
              </DataGrid.Columns>
            </DataGrid>
          </Border>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem Header='Sheets'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel>
          <TextBlock Style='{StaticResource H}' Text='Sheets from views'/>
          <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,4'
                     Text='One sheet for each view checked in the Views tab, with the view centred on the title block. Views already on a sheet are skipped, and sheet numbers already in use are jumped over.'/>
          <TextBlock x:Name='tbSheetViews' FontWeight='SemiBold' Margin='0,0,0,12'/>
          <DockPanel Margin='0,0,0,10'>
            <TextBlock Style='{StaticResource Label}' Text='Title block' Width='120'/>
            <ComboBox x:Name='cmbTitleBlock' Width='360' HorizontalAlignment='Left' Padding='8,4' DisplayMemberPath='Name' ToolTip='Title block family and type for the new sheets. Load one with Insert > Load Family if the list is empty.'/>
          </DockPanel>
          <DockPanel Margin='0,0,0,10'>
            <TextBlock Style='{StaticResource Label}' Text='Number prefix' Width='120'/>
            <TextBox x:Name='tbNumPrefix' Width='120' HorizontalAlignment='Left' ToolTip='Text in front of the number, e.g. M- gives M-101, M-102...'/>
          </DockPanel>
          <DockPanel Margin='0,0,0,10'>
            <TextBlock Style='{StaticResource Label}' Text='First number' Width='120'/>
            <TextBox x:Name='tbNumStart' Width='120' HorizontalAlignment='Left' ToolTip='Leading zeros are kept: 001 gives 001, 002, 003...'/>
          </DockPanel>
          <DockPanel Margin='0,0,0,6'>
            <TextBlock Style='{StaticResource Label}' Text='Sheet name' Width='120'/>
            <TextBox x:Name='tbSheetName' Width='360' HorizontalAlignment='Left' ToolTip='{}{view}, {system}, {level} and {type} are replaced'/>
          </DockPanel>
          <TextBlock Style='{StaticResource Label}' Margin='120,0,0,6' Text='{}{view}  {system}  {level}  {type}'/>
          <TextBlock x:Name='tbSheetPreview' Margin='120,0,0,14' Foreground='{StaticResource Accent}'/>
          <StackPanel Orientation='Horizontal' Margin='120,0,0,0'>
            <Button x:Name='btnSheets' Style='{StaticResource Primary}' Content='Create sheets' ToolTip='One new sheet per checked view. Nothing happens to views that are already on a sheet.'/>
          </StackPanel>
        </StackPanel>
      </Border>
    </TabItem>

    <TabItem Header='Project Browser'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel>
          <TextBlock Style='{StaticResource H}' Text='Organize the Project Browser'/>
          <TextBlock x:Name='tbOrg' FontWeight='SemiBold' TextWrapping='Wrap' Margin='0,0,0,4'/>
          <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,4'
                     Text='Revit does not let add-ins switch the browser organization - pick it in View > User Interface > Browser Organization. AT Tools fills the parameter the folders are grouped by, for the views checked in the Views tab.'/>
          <TextBlock x:Name='tbBrowserViews' FontWeight='SemiBold' Margin='0,0,0,12'/>
          <DockPanel Margin='0,0,0,10'>
            <TextBlock Style='{StaticResource Label}' Text='Group parameter' Width='120'/>
            <ComboBox x:Name='cmbGroupParam' Width='240' HorizontalAlignment='Left' Padding='8,4' ToolTip='A text parameter of views. Choose the one your browser organization groups by (shown above as folders).'/>
          </DockPanel>
          <DockPanel Margin='0,0,0,10'>
            <TextBlock Style='{StaticResource Label}' Text='Value' Width='120'/>
            <TextBox x:Name='tbGroupValue' Width='240' HorizontalAlignment='Left' ToolTip='{}{system}, {level}, {type} and {template} are replaced'/>
          </DockPanel>
          <DockPanel Margin='0,0,0,10'>
            <TextBlock Style='{StaticResource Label}' Text='Discipline' Width='120'/>
            <ComboBox x:Name='cmbBrDiscipline' Width='240' HorizontalAlignment='Left' Padding='8,4' ToolTip='Keep leaves the discipline of each view as it is.'/>
          </DockPanel>
          <StackPanel Orientation='Horizontal' Margin='120,0,0,18'>
            <Button x:Name='btnGroup' Style='{StaticResource Primary}' Content='Set on checked views' ToolTip='Writes the value (and the discipline) on every checked view. If a view template locks the parameter, the template stops controlling it so each view can keep its own value - the log names those templates.'/>
          </StackPanel>
          <DockPanel Margin='0,0,0,6'>
            <TextBlock Style='{StaticResource Label}' Text='Rename views' Width='120'/>
            <TextBox x:Name='tbRename' Width='360' HorizontalAlignment='Left' ToolTip='{}{name}, {system}, {level} and {type} are replaced'/>
          </DockPanel>
          <TextBlock x:Name='tbRenamePreview' Margin='120,0,0,10' Foreground='{StaticResource Accent}'/>
          <StackPanel Orientation='Horizontal' Margin='120,0,0,10'>
            <Button x:Name='btnRename' Content='Rename checked views' ToolTip='Renames every checked view by the pattern. A name that is taken gets (2), (3)...'/>
          </StackPanel>
          <TextBlock Style='{StaticResource Label}' TextWrapping='Wrap'
                     Text='{}{system} comes from the AT view template on the view (AT - Drainage - Plan gives Drainage), or from the view name. Views with no system are left as they were.'/>
        </StackPanel>
      </Border>
    </TabItem>

    <TabItem Header='Worksets'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Worksets by system'/>
          <TextBlock x:Name='tbWsInfo' DockPanel.Dock='Top' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,10'
                     Text='Every element caught by a filter template goes on the workset in its row. Double-click a workset name to change it. Run it again after modelling to move new elements. An element caught by two templates goes to the first row.'/>
          <StackPanel DockPanel.Dock='Bottom' Orientation='Horizontal' Margin='0,10,0,0'>
            <Button x:Name='btnRefresh' Style='{StaticResource Primary}' Content='Move elements to their worksets' ToolTip='Borrows the elements from central and moves them. Elements owned by other users, in groups or nested in families are counted and left where they are.'/>
            <CheckBox x:Name='cbCreateWs' IsChecked='True' Content='Create missing worksets' VerticalAlignment='Center' Margin='8,0,0,0' ToolTip='Unticked, rows whose workset does not exist are skipped.'/>
          </StackPanel>
          <Border BorderBrush='{StaticResource Line}' BorderThickness='1' CornerRadius='0' ClipToBounds='True'>
            <DataGrid x:Name='dgWs' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='28'
                      BorderThickness='0'>
              <DataGrid.Columns>
                <DataGridTemplateColumn Header='On' Width='44' IsReadOnly='True' CanUserResize='False'>
                  <DataGridTemplateColumn.CellTemplate><DataTemplate>
                    <CheckBox IsChecked='{Binding Enabled, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' VerticalAlignment='Center'/>
                  </DataTemplate></DataGridTemplateColumn.CellTemplate>
                </DataGridTemplateColumn>
                <DataGridTextColumn Header='Filter template (system)' Binding='{Binding Template}' Width='220' IsReadOnly='True'/>
                <DataGridTextColumn Header='Workset' Binding='{Binding Workset}' Width='260'/>
                <DataGridTextColumn Header='Last run' Binding='{Binding Result}' Width='*' IsReadOnly='True'/>
              </DataGrid.Columns>
            </DataGrid>
          </Border>
        </DockPanel>
      </Border>
    </TabItem>
    <TabItem Header='About'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel MaxWidth='780' HorizontalAlignment='Left'>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='View Manager turns the filter templates of Filter Manager into a set of working views. Work left to right: make the view templates, apply them to views, then make sheets, fill the Project Browser folders and sort elements into worksets.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='View templates: one per ticked filter template and view type, with its filters and colours, the detail level, scale and discipline you set, the other systems greyed or hidden and the architecture in halftone. Running it again updates the AT view templates; filters you added to them by hand stay.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Views, Sheets and Project Browser all work on the views ticked in the Views tab. Sheets makes one sheet per view and skips views already on a sheet. Project Browser writes a text parameter on the views and can rename them.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Worksets moves every element caught by a filter template to the workset in its row. It needs a workshared model.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='It never deletes views, sheets, view templates or worksets, never changes a view or element checked out by another user, and never switches the browser organization (Revit does not allow add-ins to do that). It does not move sheet views around on existing sheets.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='One thing to know: when a view template locks the browser parameter or the discipline, Set on checked views unlocks that parameter in the template so every view can hold its own value. The log names the templates.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='To undo: close this window and use Undo in Revit. Each button is one step in the Undo list, named AT Tools - ... Elements borrowed for the workset move stay borrowed until you synchronize or relinquish them.'/>
        </StackPanel>
      </Border>
    </TabItem>
  </TabControl>

  <Border Grid.Row='2' Style='{StaticResource Card}' Margin='12,10,12,0' Padding='12,8'>
    <DockPanel>
      <DockPanel DockPanel.Dock='Top' Margin='0,0,0,4' LastChildFill='False'>
        <TextBlock Text='Results' FontWeight='SemiBold' VerticalAlignment='Center'/>
        <Button x:Name='btnCopyLog' DockPanel.Dock='Right' Style='{StaticResource Small}' Content='Copy' Margin='0' ToolTip='Copy the results text to the clipboard.'/>
      </DockPanel>
      <TextBox x:Name='tbLog' IsReadOnly='True' BorderBrush='Transparent' Background='Transparent' Padding='0'
               FontFamily='Consolas' FontSize='11.5' VerticalScrollBarVisibility='Auto' TextWrapping='Wrap'/>
    </DockPanel>
  </Border>
  <DockPanel Grid.Row='3' Margin='12,10,12,12' LastChildFill='False'>
    <Button x:Name='btnClose' DockPanel.Dock='Right' Content='Close' Margin='0' MinWidth='80'/>
  </DockPanel>
</Grid>";

        /// <summary>
        /// The Revit document that every engine call reads and changes, and whose title fills the
        /// project cell in the title strip.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Settings loaded once in the constructor. The tab controls are filled from it, and
        /// ReadSettings writes the controls back into it. The workset grid binds straight to its
        /// Worksets list, so cell edits land in this object with no separate read step.
        /// </summary>
        private readonly Config _cfg;
        /// <summary>
        /// Root of the parsed layout. Find resolves every named control against it.
        /// </summary>
        private readonly FrameworkElement _root;
        /// <summary>
        /// One row per view returned by the engine. A row's IsChecked is the selection used by
        /// Apply, Sheets, Group and Rename. LoadViews rebuilds the collection but keeps ticks,
        /// matching rows by element id.
        /// </summary>
        private readonly ObservableCollection<ViewRow> _views = new ObservableCollection<ViewRow>();
        /// <summary>
        /// Search-filtered view over _views, bound to the views grid. It stays null until
        /// SetupViewsTab assigns it, and Count returns early while it is null.
        /// </summary>
        private ICollectionView _viewsView;
        /// <summary>
        /// Set while Run executes an action. It is cleared only once the dispatcher is idle, so
        /// clicks queued during a long action still find it set and are dropped.
        /// </summary>
        private bool _busy = false;
        /// <summary>
        /// Stays false until SetupBrowserTab has filled the sheet and browser controls. Before
        /// that, reading those controls would copy their empty state over the saved sheet and
        /// browser settings, for example turning a saved group parameter into an empty string.
        /// </summary>
        private bool _ready = false;
        /// <summary>
        /// Lazily built set of sheet numbers already in the project, compared without regard to
        /// case. It is reset to null after sheets are created so the next preview collects the
        /// numbers again, new sheets included.
        /// </summary>
        private HashSet<string> _usedSheetNumbers;

        /// <summary>A view the user asked to open from the list; read by the command after the window closes.</summary>
        public ElementId OpenView;

        /// <summary>
        /// Sizes the window to fit the screen, parses the layout, fills every tab from the saved
        /// settings and hooks up the close handlers.
        /// </summary>
        public ViewManagerWindow(Document doc)
        {
            _doc = doc;
            _cfg = ConfigStore.Load();
            Title = "View Manager - AT Tools";
            System.Windows.Rect workArea = SystemParameters.WorkArea;
            // The window is 1200 by 760 at most, or the work area less 40 on each axis. Example:
            // on a 1366 by 728 work area the window is 1200 by 688.
            Width = Math.Min(1200, workArea.Width - 40);
            Height = Math.Min(760, workArea.Height - 40);
            // The minimum is capped by the chosen size, so it never exceeds it. For the 1200 by
            // 688 case the minimum is 960 by 560. On a 900-unit-wide work area both the width and
            // the minimum width become 860.
            MinWidth = Math.Min(Width, 960);
            MinHeight = Math.Min(Height, 560);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 12.5;
            UseLayoutRounding = true;
            Icon = Icons.MakeViews(32);

            // The layout has to be parsed and set as content before any Find call, because every
            // later lookup goes through _root.
            _root = (FrameworkElement)XamlReader.Parse(Layout);
            Content = _root;
            Find<TextBlock>("tbProject").Text = doc.Title;

            // Order matters. SetupViewsTab creates _viewsView, which Count needs. SetupBrowserTab
            // must come last because it sets _ready. The Count call after them is therefore the
            // first one that both counts rows and draws the sheet and rename previews.
            SetupTemplatesTab();
            SetupViewsTab();
            SetupWorksetsTab();
            SetupSheetsTab();
            SetupBrowserTab();
            Count();

            Find<System.Windows.Controls.Button>("btnClose").Click += delegate { Close(); };
            Find<System.Windows.Controls.Button>("btnCopyLog").Click += delegate
            {
                // Any failure to put the text on the clipboard is swallowed, so the Copy button
                // does nothing rather than raising an error.
                try { System.Windows.Clipboard.SetText(Find<System.Windows.Controls.TextBox>("tbLog").Text ?? ""); }
                catch (Exception) { }
            };
            Log(new[] { "Ready. Start with the View templates tab, or tick views in the Views tab for Sheets and Project Browser." });

            // Handles a close that happens while a workset name cell is still in edit mode, so the
            // typed name reaches the bound row before the settings are saved in Closed.
            Closing += delegate
            {
                // commit an in-progress workset cell edit so the new name survives
                DataGrid g = Find<DataGrid>("dgWs");
                // The cell is committed first to push the typed text into the row. The row commit
                // then ends the row edit on the bound object.
                g.CommitEdit(DataGridEditingUnit.Cell, true);
                g.CommitEdit(DataGridEditingUnit.Row, true);
            };
            // Saves the current control values on every close, including a close from
            // double-clicking a view. Exceptions are ignored so closing never stops on a save
            // error.
            Closed += delegate
            {
                try { ReadSettings(); ConfigStore.Save(_cfg); } catch (Exception) { }
            };
        }

        /// <summary>
        /// Casts whatever FindName returns. A missing name yields null, because the type is
        /// constrained to reference types. A control of another type than T throws
        /// InvalidCastException.
        /// </summary>
        private T Find<T>(string name) where T : class { return (T)_root.FindName(name); }

        /// <summary>
        /// Replaces the whole results text instead of appending to it, so only the outcome of the
        /// latest action is shown, and scrolls back to its first line.
        /// </summary>
        private void Log(IEnumerable<string> lines)
        {
            System.Windows.Controls.TextBox box = Find<System.Windows.Controls.TextBox>("tbLog");
            box.Text = string.Join("\r\n", lines);
            box.ScrollToHome();
        }

        /// <summary>
        /// Runs one engine action that returns the lines to show. A second call while one is
        /// running returns at once without logging anything. Callers keep going after Run returns,
        /// whether the action ran, failed or was skipped.
        /// </summary>
        private void Run(Func<List<string>> action)
        {
            if (_busy) return;
            _busy = true;
            Log(new[] { "Working... (large models can take a minute)" });
            // An empty Invoke at Render priority lets WPF paint the working message before the
            // action blocks this thread. Without it the message would never be seen during a long
            // run.
            base.Dispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.Render);
            // An exception from the action becomes a single ERROR line in the results box instead
            // of leaving the window.
            try { Log(action()); }
            catch (Exception ex) { Log(new[] { "ERROR: " + ex.Message }); }
            finally { base.Dispatcher.BeginInvoke((Action)delegate { _busy = false; }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); }
        }

        /// <summary>
        /// Lists the saved filter templates, all ticked by default, and loads the view template
        /// settings into the controls. It also wires the create button.
        /// </summary>
        private void SetupTemplatesTab()
        {
            ListBox templates = Find<ListBox>("lstTpl");
            List<TemplatePick> picks = _cfg.Templates.Select(t => new TemplatePick { Template = t, Name = t.Name, IsChecked = true }).ToList();
            templates.ItemsSource = picks;
            // With no filter templates there is nothing to build, so an explanatory message is
            // shown in amber and the create button is disabled.
            if (picks.Count == 0)
            {
                Find<TextBlock>("tbTplEmpty").Visibility = System.Windows.Visibility.Visible;
                Find<TextBlock>("tbTplEmpty").Foreground = Ui.B("#94600A");
                Find<System.Windows.Controls.Button>("btnCreate").IsEnabled = false;
            }
            Action<bool> tickAll = delegate(bool on)
            {
                foreach (TemplatePick p in picks) p.IsChecked = on;
                // The rows are redrawn after the loop so the check boxes show the values just set
                // on the pick objects.
                templates.Items.Refresh();
            };
            Find<System.Windows.Controls.Button>("btnTplAll").Click += delegate { tickAll(true); };
            Find<System.Windows.Controls.Button>("btnTplNone").Click += delegate { tickAll(false); };

            ViewTemplateSettings v = _cfg.ViewTemplates;
            Find<System.Windows.Controls.TextBox>("tbPattern").Text = v.NamePattern;
            Find<System.Windows.Controls.CheckBox>("cbPlan").IsChecked = v.FloorPlan;
            Find<System.Windows.Controls.CheckBox>("cbRcp").IsChecked = v.CeilingPlan;
            Find<System.Windows.Controls.CheckBox>("cb3d").IsChecked = v.ThreeD;
            Find<System.Windows.Controls.CheckBox>("cbSection").IsChecked = v.Section;
            Fill("cmbDetail", new[] { "Coarse", "Medium", "Fine" }, v.DetailLevel);
            // The scale goes in as text because its combo box is editable, which lets a saved
            // custom value such as 30 show even though it is not in the list.
            Fill("cmbScale", new[] { "20", "25", "50", "75", "100", "150", "200" }, v.Scale.ToString());
            Fill("cmbDiscipline", new[] { "Mechanical", "Plumbing", "Coordination", "Electrical", "Architectural", "Structural" }, v.Discipline);
            Fill("cmbOthers", new[] { "Show", "Halftone", "Hide" }, v.OtherSystems);
            Find<System.Windows.Controls.CheckBox>("cbArch").IsChecked = v.HalftoneArchitecture;

            // Saves settings before running, so the chosen options persist even if the run fails.
            // Afterwards it selects the first template in the Views tab's combo box and reloads
            // the view rows so their template column is current.
            Find<System.Windows.Controls.Button>("btnCreate").Click += delegate
            {
                ReadSettings();
                ConfigStore.Save(_cfg);
                // Only ticked templates are passed. If none is ticked, the list is empty and the
                // engine call decides what that means.
                List<FilterTemplate> chosen = templates.ItemsSource.Cast<TemplatePick>().Where(p => p.IsChecked).Select(p => p.Template).ToList();
                Run(() => ViewManagerEngine.CreateTemplates(_doc, _cfg, chosen, _cfg.ViewTemplates));
                RefreshTemplateList(true);
                LoadViews();
            };
        }

        /// <summary>
        /// Fills a combo box and selects the saved value. An editable box takes the value as text.
        /// A fixed box falls back to its first item when the saved value is not in the list. The
        /// match is case-sensitive, so a saved "fine" selects "Coarse".
        /// </summary>
        private void Fill(string name, string[] items, string selected)
        {
            System.Windows.Controls.ComboBox combo = Find<System.Windows.Controls.ComboBox>(name);
            combo.ItemsSource = items;
            if (combo.IsEditable) combo.Text = selected;
            else combo.SelectedItem = items.Contains(selected) ? selected : items[0];
        }

        /// <summary>Reads the view template tab, and the sheet and browser options when those tabs exist.</summary>
        private void ReadSettings()
        {
            ViewTemplateSettings v = _cfg.ViewTemplates;
            // A blank or whitespace-only pattern falls back to the default pattern, so the name
            // pattern is never stored empty.
            v.NamePattern = Find<System.Windows.Controls.TextBox>("tbPattern").Text.Trim().Length > 0 ? Find<System.Windows.Controls.TextBox>("tbPattern").Text.Trim() : "AT - {template} - {type}";
            v.FloorPlan = Find<System.Windows.Controls.CheckBox>("cbPlan").IsChecked == true;
            v.CeilingPlan = Find<System.Windows.Controls.CheckBox>("cbRcp").IsChecked == true;
            v.ThreeD = Find<System.Windows.Controls.CheckBox>("cb3d").IsChecked == true;
            v.Section = Find<System.Windows.Controls.CheckBox>("cbSection").IsChecked == true;
            v.DetailLevel = (string)Find<System.Windows.Controls.ComboBox>("cmbDetail").SelectedItem ?? "Fine";
            int scale;
            // Only a positive whole number is accepted. "75" gives 75, while "1:50", "0" and "-5"
            // all give 100.
            v.Scale = int.TryParse(Find<System.Windows.Controls.ComboBox>("cmbScale").Text, out scale) && scale > 0 ? scale : 100;
            v.Discipline = (string)Find<System.Windows.Controls.ComboBox>("cmbDiscipline").SelectedItem ?? "Coordination";
            v.OtherSystems = (string)Find<System.Windows.Controls.ComboBox>("cmbOthers").SelectedItem ?? "Halftone";
            v.HalftoneArchitecture = Find<System.Windows.Controls.CheckBox>("cbArch").IsChecked == true;
            // Stops here until every tab is set up, so only the view template settings are read
            // during start-up.
            if (!_ready) return;
            SheetSettings s = _cfg.Sheets;
            TitleBlockPick t = Find<System.Windows.Controls.ComboBox>("cmbTitleBlock").SelectedItem as TitleBlockPick;
            // With no title block available, an empty name is stored. SetupSheetsTab then selects
            // the first block on the next start.
            s.TitleBlock = t != null ? t.Name : "";
            // The prefix is stored exactly as typed, spaces included, while the start number and
            // patterns below are trimmed.
            s.NumberPrefix = Find<System.Windows.Controls.TextBox>("tbNumPrefix").Text;
            s.StartNumber = Find<System.Windows.Controls.TextBox>("tbNumStart").Text.Trim();
            // A blank sheet name pattern falls back to the view name placeholder.
            s.NamePattern = Find<System.Windows.Controls.TextBox>("tbSheetName").Text.Trim().Length > 0 ? Find<System.Windows.Controls.TextBox>("tbSheetName").Text.Trim() : "{view}";
            BrowserSettings b = _cfg.Browser;
            b.Parameter = (string)Find<System.Windows.Controls.ComboBox>("cmbGroupParam").SelectedItem ?? "";
            b.GroupPattern = Find<System.Windows.Controls.TextBox>("tbGroupValue").Text.Trim();
            // With nothing selected, the discipline defaults to Keep, which the Group button
            // treats as not changing the discipline.
            b.Discipline = (string)Find<System.Windows.Controls.ComboBox>("cmbBrDiscipline").SelectedItem ?? "Keep";
            b.RenamePattern = Find<System.Windows.Controls.TextBox>("tbRename").Text.Trim();
        }

        /// <summary>
        /// Loads the view rows, sets up the search filter and wires the buttons that tick rows,
        /// apply or remove a template, export the list and open a view.
        /// </summary>
        private void SetupViewsTab()
        {
            // This runs before _viewsView exists, so the Count call inside LoadViews returns early
            // here.
            LoadViews();
            TextBox search = Find<TextBox>("tbSearch");
            _viewsView = CollectionViewSource.GetDefaultView(_views);
            _viewsView.Filter = o =>
            {
                ViewRow v = (ViewRow)o;
                string s = search.Text;
                // Name, type, level and template are joined with spaces and searched as one
                // case-insensitive substring. "drainage" therefore finds a view whose template is
                // AT - Drainage - Plan even if its name does not contain the word, and an empty
                // search lists every row.
                return s.Length == 0 || (v.Name + " " + v.Kind + " " + v.Level + " " + v.Template).IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
            };
            DataGrid grid = Find<DataGrid>("dgViews");
            grid.ItemsSource = _viewsView;
            // Ignored while an action runs. Otherwise the view id is stored in OpenView and the
            // window closes, leaving the command to open the view.
            grid.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
            {
                if (_busy) return;
                ViewRow v = grid.SelectedItem as ViewRow;
                // only a double-click on a row body, not the tick box next to it
                if (v != null && InRowText(e.OriginalSource as DependencyObject))
                {
                    OpenView = v.Id;
                    Close();
                }
            };
            Find<System.Windows.Controls.Button>("btnCheckSelected").Click += delegate
            {
                // SelectedItems holds the highlighted rows, which is a separate selection from the
                // tick boxes.
                List<ViewRow> sel = grid.SelectedItems.Cast<ViewRow>().ToList();
                if (sel.Count == 0) { Log(new[] { "Highlight rows first (click a row; Shift or Ctrl for several)." }); return; }
                foreach (ViewRow v in sel) v.IsChecked = true;
                // The refresh redraws the rows so the new ticks show, and it applies the search
                // filter again.
                _viewsView.Refresh();
                Count();
            };
            Find<System.Windows.Controls.Button>("btnExportViews").Click += delegate { ExportViews(); };
            search.TextChanged += delegate { _viewsView.Refresh(); Count(); };
            // CheckBox inherits from ButtonBase and shares its Click event, so a tick in any grid
            // row bubbles up here and updates the counts. The binding's PropertyChanged trigger
            // has already written the new value to the row.
            grid.AddHandler(System.Windows.Controls.Button.ClickEvent, new RoutedEventHandler(delegate { Count(); }));
            RefreshTemplateList();
            Find<System.Windows.Controls.Button>("btnCheckListed").Click += delegate
            {
                // ToList takes a snapshot of the rows passing the search before any row is
                // changed, so only the listed views are ticked.
                foreach (ViewRow v in _viewsView.Cast<ViewRow>().ToList()) v.IsChecked = true;
                _viewsView.Refresh();
                Count();
            };
            Find<System.Windows.Controls.Button>("btnUncheck").Click += delegate
            {
                // Clears ticks on every row, including rows hidden by the current search.
                foreach (ViewRow v in _views) v.IsChecked = false;
                _viewsView.Refresh();
                Count();
            };
            Find<System.Windows.Controls.Button>("btnApply").Click += delegate
            {
                // The combo box holds View elements from the engine. Nothing selected gives null,
                // and only a message is logged.
                View chosen = Find<System.Windows.Controls.ComboBox>("cmbTemplate").SelectedItem as View;
                if (chosen == null) { Log(new[] { "Choose a view template first." }); return; }
                ApplyToChecked(chosen.Id);
            };
            // The invalid id is how the engine is asked to take the template off the checked views
            // instead of setting one.
            Find<System.Windows.Controls.Button>("btnRemoveTpl").Click += delegate { ApplyToChecked(ElementId.InvalidElementId); };
        }

        /// <summary>True if the click was on a data row's text (not the tick box, column header or header editor).</summary>
        private static bool InRowText(DependencyObject source)
        {
            // Walks up from the clicked element. The first DataGridRow met means a row body was
            // hit. A check box, column header or scroll bar met before any row means the click was
            // on a control, so it returns false.
            while (source != null)
            {
                if (source is DataGridRow) return true;
                if (source is System.Windows.Controls.CheckBox || source is System.Windows.Controls.Primitives.DataGridColumnHeader
                    || source is System.Windows.Controls.Primitives.ScrollBar) return false;
                // Non-visual content such as a text run inside a TextBlock is not a Visual, and
                // VisualTreeHelper.GetParent throws for it. Those elements are climbed through the
                // logical tree instead.
                source = source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source) : System.Windows.LogicalTreeHelper.GetParent(source);
            }
            // Reaching the top without meeting a row, for example by clicking empty space under
            // the last row, does not count as a row click.
            return false;
        }

        /// <summary>Saves the views listed in the Views tab (i.e. after a search) as a workbook.</summary>
        private void ExportViews()
        {
            // Only rows that pass the current search are exported, in the order the grid view
            // holds them.
            List<ViewRow> rows = _viewsView.Cast<ViewRow>().ToList();
            if (rows.Count == 0)
            {
                Log(new[] { "No views are listed - clear the search first." });
                return;
            }
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "Excel workbook (*.xlsx)|*.xlsx";
            // Default file name and folder both come from the document, with " - Views.xlsx"
            // appended to the name.
            dialog.FileName = RevitCommon.DefaultName(_doc) + " - Views.xlsx";
            dialog.InitialDirectory = RevitCommon.DefaultFolder(_doc);
            // A cancelled dialog returns without logging anything.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                ViewManagerEngine.ExportViews(_doc, rows, dialog.FileName);
                Log(new[] { "Saved " + dialog.FileName + " (" + rows.Count + " view(s))." });
            }
            catch (Exception ex)
            {
                // A write failure is reported in the log instead of being thrown, and the message
                // suggests the file may be open in another program.
                Log(new[] { "Could not save the file (is it open in Excel?): " + ex.Message });
            }
        }

        /// <summary>
        /// Rebuilds the view rows from the document. A view ticked before stays ticked because rows
        /// are matched by element id. Views that no longer exist drop out and new views arrive
        /// unticked. Example: with views 10 and 12 ticked and 12 deleted, only 10 is ticked
        /// afterwards.
        /// </summary>
        private void LoadViews()
        {
            HashSet<ElementId> keep = new HashSet<ElementId>(_views.Where(v => v.IsChecked).Select(v => v.Id));
            _views.Clear();
            foreach (ViewRow v in ViewManagerEngine.Views(_doc))
            {
                v.IsChecked = keep.Contains(v.Id);
                _views.Add(v);
            }
            Count();
        }

        /// <summary>
        /// Updates the row count in the Views tab and the checked-view notes in the Sheets and
        /// Project Browser tabs, then redraws the previews.
        /// </summary>
        private void Count()
        {
            if (_viewsView == null) return;
            int shown = _viewsView.Cast<ViewRow>().Count();
            // Three cases in order: the project has no listable views at all, the search hides
            // every row, or the normal line with listed and checked counts. The checked count
            // includes rows hidden by the search.
            Find<TextBlock>("tbViewCount").Text = _views.Count == 0 ? "This project has no plans, 3D views, sections, elevations or detail views yet."
                : shown == 0 ? "No view matches the search."
                : shown + " view(s) listed, " + _views.Count(v => v.IsChecked) + " checked";
            TextBlock sheetInfo = Find<TextBlock>("tbSheetViews");
            // The null check only skips the labels if this control cannot be found.
            if (sheetInfo != null)
            {
                int n = _views.Count(v => v.IsChecked);
                // Both tabs get the same text and colour, amber when nothing is checked.
                Find<TextBlock>("tbBrowserViews").Text = sheetInfo.Text = n == 0 ? "No views checked yet - tick them in the Views tab." : n + " view(s) checked in the Views tab.";
                Find<TextBlock>("tbBrowserViews").Foreground = sheetInfo.Foreground = n == 0 ? Ui.B("#94600A") : Ui.B("#20272D");
                UpdatePreviews();
            }
        }

        /// <summary>
        /// Returns every ticked view, including ones hidden by the search, so Sheets and Project
        /// Browser act on more than the visible list when a filter is active.
        /// </summary>
        private List<ElementId> CheckedViews() { return _views.Where(v => v.IsChecked).Select(v => v.Id).ToList(); }

        /// <summary>
        /// Reloads the view template list. The earlier choice is kept by element id value, because
        /// the reloaded list holds new View objects. With selectFirst, or when the old template is
        /// gone, the first template is selected.
        /// </summary>
        private void RefreshTemplateList(bool selectFirst = false)
        {
            System.Windows.Controls.ComboBox combo = Find<System.Windows.Controls.ComboBox>("cmbTemplate");
            View keep = combo.SelectedItem as View;
            // IsValidObject guards against a selected template whose element no longer exists, for
            // example after an undo. Reading its Id would then fail, so -1 is used and matches
            // nothing.
            long keepId = keep != null && keep.IsValidObject ? keep.Id.Value : -1;
            List<View> all = ViewManagerEngine.TemplatesInProject(_doc);
            // ItemsSource is cleared before Items so the Items collection is not bound when Clear
            // runs, and the new list is then set fresh.
            combo.ItemsSource = null;
            combo.Items.Clear();
            combo.ItemsSource = all;
            View chosen = selectFirst ? null : all.FirstOrDefault(v => v.Id.Value == keepId);
            combo.SelectedItem = chosen ?? all.FirstOrDefault();
        }

        /// <summary>
        /// Applies or, with an invalid id, removes a view template on all ticked views, including
        /// hidden ones. The rows are reloaded afterwards so the template column shows the result.
        /// </summary>
        private void ApplyToChecked(ElementId template)
        {
            List<ElementId> ids = _views.Where(v => v.IsChecked).Select(v => v.Id).ToList();
            if (ids.Count == 0) { Log(new[] { "Check the views first (tick the box at the start of each row)." }); return; }
            Run(() => ViewManagerEngine.ApplyTemplate(_doc, ids, template));
            LoadViews();
            _viewsView.Refresh();
        }

        /// <summary>
        /// Fills the sheet controls from the saved settings and wires the create button.
        /// </summary>
        private void SetupSheetsTab()
        {
            SheetSettings s = _cfg.Sheets;
            System.Windows.Controls.ComboBox combo = Find<System.Windows.Controls.ComboBox>("cmbTitleBlock");
            List<TitleBlockPick> blocks = SheetsEngine.TitleBlocks(_doc);
            combo.ItemsSource = blocks;
            // The saved title block is matched by name. If it is missing, the first block is used.
            // If there are no blocks, the selection stays empty.
            combo.SelectedItem = blocks.FirstOrDefault(b => b.Name == s.TitleBlock) ?? blocks.FirstOrDefault();
            Find<System.Windows.Controls.TextBox>("tbNumPrefix").Text = s.NumberPrefix;
            Find<System.Windows.Controls.TextBox>("tbNumStart").Text = s.StartNumber;
            Find<System.Windows.Controls.TextBox>("tbSheetName").Text = s.NamePattern;
            // The preview handlers are attached only after the boxes are filled, so setting their
            // text above does not trigger previews before setup is complete.
            foreach (string name in new[] { "tbNumPrefix", "tbNumStart", "tbSheetName" })
                Find<System.Windows.Controls.TextBox>(name).TextChanged += delegate { UpdatePreviews(); };
            Find<System.Windows.Controls.Button>("btnSheets").Click += delegate
            {
                ReadSettings();
                ConfigStore.Save(_cfg);
                List<ElementId> ids = CheckedViews();
                if (ids.Count == 0) { Log(new[] { "Check the views first, in the Views tab." }); return; }
                TitleBlockPick block = combo.SelectedItem as TitleBlockPick;
                // With no title block chosen, the invalid id is passed and the engine handles that
                // case.
                Run(() => SheetsEngine.CreateSheets(_doc, _cfg, ids, block != null ? block.Id : ElementId.InvalidElementId));
                // The cached sheet numbers are dropped because the new sheets now hold some of
                // them. The next preview collects them again and shows the next free number.
                _usedSheetNumbers = null;
                UpdatePreviews();
            };
        }

        /// <summary>
        /// Redraws the sheet and rename previews from the first ticked view that still exists in
        /// the document. ReadSettings runs first so the previews use the text as currently typed;
        /// it updates the settings object but does not save it.
        /// </summary>
        private void UpdatePreviews()
        {
            if (!_ready) return;
            ReadSettings();
            View first = _views.Where(v => v.IsChecked).Select(v => _doc.GetElement(v.Id) as View).FirstOrDefault(v => v != null);
            string number = FirstSheetNumber();
            Find<TextBlock>("tbSheetPreview").Text = first == null ? "First sheet: " + number
                : "First sheet: " + number + " - " + SheetsEngine.Expand(_doc, first, _cfg, _cfg.Sheets.NamePattern);
            // The rename preview stays empty when no checked view resolves, since there is no name
            // to show.
            Find<TextBlock>("tbRenamePreview").Text = first == null ? "" : "'" + first.Name + "'  becomes  '" + SheetsEngine.Expand(_doc, first, _cfg, _cfg.Browser.RenamePattern) + "'";
        }

        /// <summary>The number the next new sheet gets, skipping numbers already used by sheets in the project.</summary>
        private string FirstSheetNumber()
        {
            // Built on first use. Because the comparison ignores case, an existing "m-001" also
            // counts as taken.
            if (_usedSheetNumbers == null)
                _usedSheetNumbers = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(x => x.SheetNumber), StringComparer.OrdinalIgnoreCase);
            SheetSettings s = _cfg.Sheets;
            string raw = (s.StartNumber ?? "").Trim();
            int digits = Math.Max(1, raw.Length);
            int n;
            if (!int.TryParse(raw, out n)) n = 1;
            // The guard stops the search after 100000 steps. The number is then returned without
            // padding.
            for (int guard = 0; guard < 100000; guard++)
            {
                string number = s.NumberPrefix + n.ToString().PadLeft(digits, '0');
                if (!_usedSheetNumbers.Contains(number)) return number;
                n++;
            }
            return s.NumberPrefix + n;
        }

        /// <summary>
        /// Shows the browser organization currently in use and its folder levels, offers the view
        /// text parameters for grouping, and wires the group and rename buttons. It sets _ready
        /// when it finishes.
        /// </summary>
        private void SetupBrowserTab()
        {
            BrowserSettings b = _cfg.Browser;
            List<string> folders;
            string org = SheetsEngine.CurrentOrganization(_doc, out folders);
            Find<TextBlock>("tbOrg").Text = "Current organization: " + (org.Length > 0 ? org : "(none)")
                + (folders.Count > 0 ? "   -   folders: " + string.Join(" > ", folders) : "");
            List<string> pars = SheetsEngine.TextParameters(_doc);
            System.Windows.Controls.ComboBox combo = Find<System.Windows.Controls.ComboBox>("cmbGroupParam");
            combo.ItemsSource = pars;
            // The saved parameter is used if it still exists. Otherwise the first folder level
            // that is also a text parameter is used, then the first parameter. Example: folders
            // Discipline > Phase with only Phase among the text parameters picks Phase.
            string pick = pars.Contains(b.Parameter) ? b.Parameter : folders.FirstOrDefault(pars.Contains);
            combo.SelectedItem = pick ?? pars.FirstOrDefault();
            Find<System.Windows.Controls.TextBox>("tbGroupValue").Text = b.GroupPattern;
            Fill("cmbBrDiscipline", new[] { "Keep", "Mechanical", "Plumbing", "Coordination", "Electrical", "Architectural", "Structural" }, b.Discipline);
            Find<System.Windows.Controls.TextBox>("tbRename").Text = b.RenamePattern;
            Find<System.Windows.Controls.TextBox>("tbRename").TextChanged += delegate { UpdatePreviews(); };
            Find<System.Windows.Controls.Button>("btnGroup").Click += delegate
            {
                ReadSettings();
                ConfigStore.Save(_cfg);
                List<ElementId> ids = CheckedViews();
                if (ids.Count == 0) { Log(new[] { "Check the views first, in the Views tab." }); return; }
                // With no parameter and the discipline on Keep, there is nothing to write, so it
                // stops before Run.
                if (string.IsNullOrEmpty(_cfg.Browser.Parameter) && _cfg.Browser.Discipline == "Keep") { Log(new[] { "Choose a group parameter or a discipline." }); return; }
                Run(() => SheetsEngine.Group(_doc, _cfg, ids));
            };
            Find<System.Windows.Controls.Button>("btnRename").Click += delegate
            {
                ReadSettings();
                ConfigStore.Save(_cfg);
                List<ElementId> ids = CheckedViews();
                if (ids.Count == 0) { Log(new[] { "Check the views first, in the Views tab." }); return; }
                // Renaming changes view names, so the rows are reloaded afterwards to show the new
                // names in the Views tab.
                Run(() => SheetsEngine.Rename(_doc, _cfg, ids));
                LoadViews();
                _viewsView.Refresh();
            };
            // From here on ReadSettings also reads the sheet and browser controls, and
            // UpdatePreviews draws the previews.
            _ready = true;
        }

        /// <summary>
        /// Binds the workset rows straight to the saved settings and wires the button that moves
        /// elements to the worksets.
        /// </summary>
        private void SetupWorksetsTab()
        {
            DataGrid grid = Find<DataGrid>("dgWs");
            grid.ItemsSource = _cfg.Worksets;
            // In a model without worksharing, the move button is disabled, but the grid stays
            // editable and its names are still saved.
            if (!_doc.IsWorkshared)
            {
                Find<TextBlock>("tbWsInfo").Text = "This model is not workshared, so it has no worksets. Enable worksharing first (Collaborate > Worksets), then come back here. The workset names below are saved for when you do.";
                Find<TextBlock>("tbWsInfo").Foreground = Ui.B("#94600A");
                Find<System.Windows.Controls.Button>("btnRefresh").IsEnabled = false;
            }
            Find<System.Windows.Controls.Button>("btnRefresh").Click += delegate
            {
                // Commits a workset name still being edited, so the run and the save both see it.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // Saved before the run so edited names persist even if the run fails.
                ConfigStore.Save(_cfg);
                Run(() => ViewManagerEngine.RefreshWorksets(_doc, _cfg, Find<System.Windows.Controls.CheckBox>("cbCreateWs").IsChecked == true));
                // The grid is redrawn after the run so values the engine wrote into the rows, such
                // as the last-run column, are shown. The second save stores them too.
                grid.Items.Refresh();
                ConfigStore.Save(_cfg);
            };
        }
    }
}
