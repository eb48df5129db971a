/*
 * Runs a Revit window for editing an ordered list of insulation rules and for applying them to
 * pipes and ducts, checking them, or removing insulation. The window is built from the XAML string
 * in Layout; each RuleRow wraps one InsulationRule so it can be edited in the rules grid, and
 * ToRule turns it back into a rule. The constructor reads the project's insulation type names
 * once, fills the grid from Settings or InsulationEngine.Defaults, restores the saved scope and
 * wires every button. Apply, Check and Remove all resolve the scope with ScopeOf, hand the work to
 * InsulationEngine inside Run, and show the returned rows in the Results grid. ReadSettings copies
 * the grid, the fittings tick box and the scope back into Settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MEPFilterManager
{
    // Insulation tool: an ordered table of rules (kind, system, size, type,
    // thickness) applied to pipes and ducts; Check only, results grid,
    // export, remove.
    public class InsulationWindow : ToolWindowBase
    {
        /// <summary>
        /// Window layout as loose XAML: a title strip, the tab control, a log box of fixed 110
        /// height and a bottom button bar, in that row order. The code below fetches controls by
        /// the same strings as their x:Name values (inGrid, inRows, inScopeSel, tabResults and so
        /// on), so renaming an element here also needs the matching Find call changed. The grid
        /// columns bind to RuleRow and InsulationRow property names, which must stay in step with
        /// those classes.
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
    </Style>
    <Style TargetType='CheckBox'><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Margin' Value='0,0,14,0'/></Style>
    <Style TargetType='RadioButton'><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Margin' Value='0,0,12,0'/></Style>
  </Grid.Resources>
  <Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/><RowDefinition Height='110'/><RowDefinition Height='Auto'/></Grid.RowDefinitions>

  <Border Style='{StaticResource TitleBlock}'><DockPanel><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Author'/><TextBlock Style='{StaticResource TbVal}' Text='Sam Whitfield'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Version'/><TextBlock Style='{StaticResource TbVal}' Text='1.5.1'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Project'/><TextBlock x:Name='tbProject' Style='{StaticResource TbVal}'/></StackPanel></Border><StackPanel Margin='16,9,16,9' VerticalAlignment='Center'><TextBlock Style='{StaticResource TbName}' Text='Insulation'/><TextBlock Style='{StaticResource TbScope}' Text='Add or update pipe and duct insulation from an ordered table of rules'/></StackPanel></DockPanel></Border>

  <TabControl x:Name='tabs' Grid.Row='1' Margin='12,12,12,0' Padding='0' BorderThickness='0' Background='Transparent'>

    <TabItem Header='Run'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel>
          <TextBlock Style='{StaticResource H}' Text='Apply the insulation rules'/>
          <TextBlock x:Name='inTypes' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,12'/>
          <DockPanel Margin='0,0,0,10'><TextBlock Style='{StaticResource Label}' Text='Work on' Width='130' VerticalAlignment='Top'/>
            <StackPanel>
              <RadioButton x:Name='inScopeModel' GroupName='inScope' Content='The whole model' Margin='0,0,0,5'/>
              <RadioButton x:Name='inScopeView' GroupName='inScope' Content='The active view' Margin='0,0,0,5'/>
              <RadioButton x:Name='inScopeSel' GroupName='inScope' Content='Selected elements' Margin='0'/>
            </StackPanel></DockPanel>
          <CheckBox x:Name='inFittings' Content='Fittings and accessories too' HorizontalAlignment='Left' Margin='130,0,0,14'/>
          <WrapPanel Margin='130,0,0,0'>
            <Button x:Name='inRun' Style='{StaticResource Primary}' Content='Apply rules' Margin='0,0,6,6'/>
            <Button x:Name='inCheck' Content='Check only' Margin='0,0,6,6'/>
            <Button x:Name='inRemove' Style='{StaticResource Danger}' Content='Remove insulation' Margin='0,0,6,6'/>
          </WrapPanel>
          <TextBlock Style='{StaticResource Label}' Margin='130,6,0,0' TextWrapping='Wrap' MaxWidth='620' HorizontalAlignment='Left'
                     Text='Check only changes nothing: it lists on the Results tab what would be added, changed or skipped and why. Remove insulation deletes all pipe and duct insulation of the chosen scope after asking; duct lining is not touched.'/>
        </StackPanel>
      </Border>
    </TabItem>

    <TabItem Header='Rules'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
            <Button x:Name='inAdd' Style='{StaticResource Small}' Content='Add rule'/>
            <Button x:Name='inCopy' Style='{StaticResource Small}' Content='Duplicate rule'/>
            <Button x:Name='inRemoveRule' Style='{StaticResource Small}' Content='Remove rule'/>
            <Button x:Name='inUp' Style='{StaticResource Small}' Content='Move up'/>
            <Button x:Name='inDown' Style='{StaticResource Small}' Content='Move down'/>
            <Button x:Name='inDefaults' Style='{StaticResource Small}' Content='Reset to defaults'/>
          </WrapPanel>
          <TextBlock DockPanel.Dock='Bottom' Style='{StaticResource Label}' Margin='0,6,0,0' TextWrapping='Wrap'
                     Text='Rules are read from the top: the first ticked rule that fits an element wins, so put the narrow rules above the general ones. System contains is matched against the system type name; leave it empty for every system. Size is the nominal diameter or the larger side of a rectangular duct; Size to 0 means no upper limit. The last column says when a rule cannot work in this project.'/>
          <DataGrid x:Name='inGrid' CanUserSortColumns='False' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended' >
            <DataGrid.Columns>
              <DataGridTextColumn Header='No.' Binding='{Binding No}' Width='40' IsReadOnly='True'/>
              <DataGridTemplateColumn Header='On' Width='40'>
                <DataGridTemplateColumn.CellTemplate><DataTemplate>
                  <CheckBox IsChecked='{Binding On, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' Margin='0'/>
                </DataTemplate></DataGridTemplateColumn.CellTemplate>
              </DataGridTemplateColumn>
              <DataGridTemplateColumn Header='Kind' Width='80'>
                <DataGridTemplateColumn.CellTemplate><DataTemplate>
                  <ComboBox ItemsSource='{Binding Kinds}' SelectedItem='{Binding Kind, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' BorderThickness='0' Padding='6,2' VerticalContentAlignment='Center'/>
                </DataTemplate></DataGridTemplateColumn.CellTemplate>
              </DataGridTemplateColumn>
              <DataGridTextColumn Header='System contains' Binding='{Binding System}' Width='*'/>
              <DataGridTextColumn Header='Size from mm' Binding='{Binding From}' Width='90'/>
              <DataGridTextColumn Header='Size to mm' Binding='{Binding To}' Width='80'/>
              <DataGridTemplateColumn Header='Insulation type' Width='*'>
                <DataGridTemplateColumn.CellTemplate><DataTemplate>
                  <ComboBox ItemsSource='{Binding Choices}' SelectedItem='{Binding Type, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' BorderThickness='0' Padding='6,2' VerticalContentAlignment='Center'/>
                </DataTemplate></DataGridTemplateColumn.CellTemplate>
              </DataGridTemplateColumn>
              <DataGridTextColumn Header='Thickness mm' Binding='{Binding Thickness}' Width='95'/>
              <DataGridTextColumn Header='In this project' Binding='{Binding Status}' Width='190' IsReadOnly='True'/>
            </DataGrid.Columns>
          </DataGrid>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem x:Name='tabResults' Header='Results'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
            <Button x:Name='inShow' Content='Show selected in Revit'/>
            <Button x:Name='inExport' Content='Export to Excel...'/>
            <TextBlock x:Name='inSummary' Style='{StaticResource Label}' Margin='8,0,0,0'/>
          </WrapPanel>
          <DataGrid x:Name='inRows' IsReadOnly='True' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended' >
            <DataGrid.Columns>
              <DataGridTextColumn Header='Action' Binding='{Binding Action}' Width='75'/>
              <DataGridTextColumn Header='Element id' Binding='{Binding Element}' Width='85'/>
              <DataGridTextColumn Header='Category' Binding='{Binding Category}' Width='120'/>
              <DataGridTextColumn Header='System' Binding='{Binding System}' Width='*'/>
              <DataGridTextColumn Header='Size mm' Binding='{Binding SizeMm}' Width='70'/>
              <DataGridTextColumn Header='Rule' Binding='{Binding Rule}' Width='50'/>
              <DataGridTextColumn Header='What and why' Binding='{Binding Detail}' Width='2*'/>
            </DataGrid.Columns>
          </DataGrid>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem Header='About'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel MaxWidth='760' HorizontalAlignment='Left'>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Adds insulation to the pipes, ducts, flexible pipes and flexible ducts of the chosen scope (and to their fittings and accessories when ticked) by the first ticked rule on the Rules tab that fits. An element that already has insulation is changed to the type and thickness of its rule; one that is already right is left alone.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='A rule names an insulation type of this project. When the type is not in the project the elements of that rule are skipped and listed; another type is never used instead.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Also skipped and listed: demolished elements, elements inside model groups, elements checked out by other users and elements that carry more than one insulation layer. Elements in design options are not looked at.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Check only shows the same list without changing the model. The Results list can be exported to Excel, and its rows can be shown in Revit.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='The rules are saved with your AT Tools settings, so they are the same in every project. Model Health uses them to count pipes and ducts without insulation.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Everything is applied in one Revit step named AT Tools - Insulation (removal: AT Tools - Remove insulation). Stop cancels it and leaves the model as it was. To undo: use Undo in Revit after closing this window.'/>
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

        // The rule inspector: one table row per insulation rule, in priority order.
        // PropertyChanged keeps the "In this project" column honest while editing.
        public class RuleRow : INotifyPropertyChanged
        {
            /// <summary>
            /// The project's pipe and duct insulation type names, handed in by the window; every
            /// row gets the same two list objects, so they are read here and never changed.
            /// </summary>
            readonly List<string> _pipeTypes, _ductTypes;
            /// <summary>
            /// One shared array for the Kind dropdown of every row; "Pipe" and "Duct" are also the
            /// only values the rest of RuleRow tests _kind against.
            /// </summary>
            private static readonly string[] BothKinds = new[] { "Pipe", "Duct" };
            public event PropertyChangedEventHandler PropertyChanged;
            public string[] Kinds { get { return BothKinds; } }
            int _no;
            /// <summary>
            /// Raises PropertyChanged so the No. column updates when Renumber rewrites the
            /// positions after an add, move or delete.
            /// </summary>
            public int No { get { return _no; } set { _no = value; Raise("No"); } }
            /// <summary>
            /// Plain property without notification; the On checkbox writes it through its TwoWay
            /// binding, and Status does not depend on it.
            /// </summary>
            public bool On { get; set; }
            string _kind;
            /// <summary>
            /// Switching between Pipe and Duct swaps the list of type names the row is checked
            /// against, so the dropdown items and Status both have to be rebuilt.
            /// </summary>
            public string Kind
            {
                get { return _kind; }
                set
                {
                    // Ignoring null and the current value avoids rebuilding the choices, and
                    // raising four events, when the ComboBox writes back the same selection.
                    if (value == null || value == _kind) return;
                    _kind = value;
                    // _type is kept as it is: switching a rule with a pipe type name to Duct
                    // leaves that name in Type, and FillChoices puts it at the top of the duct
                    // list so the ComboBox can still show it.
                    FillChoices();
                    // Choices is replaced by a new list object, so the ComboBox only sees the new
                    // items after "Choices" is raised; "Type" is raised so the selection is
                    // matched again against those items.
                    Raise("Kind"); Raise("Choices"); Raise("Type"); Raise("Status");
                }
            }
            /// <summary>
            /// Plain text property; ToRule trims it and turns null into an empty string. Status
            /// does not look at it.
            /// </summary>
            public string System { get; set; }
            double _from;
            /// <summary>
            /// Negative input is stored as 0, so typing -5 keeps 0. Status is raised because the
            /// from/to comparison depends on this value.
            /// </summary>
            public double From { get { return _from; } set { _from = Math.Max(0, value); Raise("From"); Raise("Status"); } }
            double _to;
            /// <summary>
            /// 0 means no upper size limit; Status only compares To with From when To is above 0.
            /// </summary>
            public double To { get { return _to; } set { _to = Math.Max(0, value); Raise("To"); Raise("Status"); } }
            string _type;
            /// <summary>
            /// Null and unchanged values are ignored, so the ComboBox clearing its selection while
            /// Choices is being swapped cannot wipe the stored type name.
            /// </summary>
            public string Type { get { return _type; } set { if (value == null || value == _type) return; _type = value; Raise("Type"); Raise("Status"); } }
            double _thickness;
            /// <summary>
            /// Clamped at 0 like the sizes; 0 or less makes Status report "No thickness".
            /// </summary>
            public double Thickness { get { return _thickness; } set { _thickness = Math.Max(0, value); Raise("Thickness"); Raise("Status"); } }
            List<string> _choices = new List<string>();
            /// <summary>
            /// Rebuilt by FillChoices whenever Kind changes; it holds the names of the current kind
            /// plus the rule's own type when the project lacks it.
            /// </summary>
            public List<string> Choices { get { return _choices; } }
            /// <summary>
            /// Read-only text for the "In this project" column; an empty string means the rule can
            /// be used as it stands. Checks run in a fixed order and the first failing one wins:
            /// thickness, then the size range, then the type name.
            /// </summary>
            public string Status
            {
                get
                {
                    if (_thickness <= 0) return "No thickness";
                    // Example: From 50, To 20 gives this message; From 50, To 0 passes because 0
                    // is the open upper end.
                    if (_to > 0 && _to < _from) return "Size to is under Size from";
                    // _kind is only ever "Pipe" or "Duct", so anything other than "Pipe" is
                    // checked against the duct type names.
                    var list = _kind == "Pipe" ? _pipeTypes : _ductTypes;
                    // The engine decides which project type name the rule's text stands for; the
                    // row repeats that decision so the column shows what Apply and Check would
                    // use.
                    var name = InsulationEngine.ResolveName(list, _type);
                    // null means no type matched. The message depends on whether the project has
                    // any insulation type of this kind at all or just not the one named; for a
                    // duct rule in a project without duct types it reads "No duct insulation type
                    // in project".
                    if (name == null)
                        return list.Count == 0
                            ? "No " + _kind.ToLowerInvariant() + " insulation type in project"
                            : "Type not in this project";
                    // The engine matched a type whose name differs from the rule's text beyond
                    // letter case, so the column names the type that will actually be used.
                    if (!string.Equals(name, _type, StringComparison.OrdinalIgnoreCase)) return "Uses " + name;
                    return "";
                }
            }
            void FillChoices()
            {
                // The dropdown lists the project's types; a rule naming one the project
                // no longer has keeps showing it (and is listed as "Type not in this project").
                var list = _kind == "Pipe" ? _pipeTypes : _ductTypes;
                // A fresh copy, so inserting the rule's own name never changes the shared list of
                // project types.
                _choices = new List<string>(list);
                // List.Contains compares case-sensitively, so a rule naming "mineral wool" in a
                // project that has "Mineral Wool" gets its own spelling added at the top as an
                // extra entry. An empty type name is never inserted.
                if (_type.Length > 0 && !list.Contains(_type)) _choices.Insert(0, _type);
            }
            /// <summary>
            /// Builds a row from a stored rule. Backing fields are set directly rather than through
            /// the setters, so no events fire before the grid binds, and the same clamping to 0 and
            /// trimming are applied by hand. _type is never null after this line, which FillChoices
            /// relies on when it reads _type.Length.
            /// </summary>
            public RuleRow(InsulationRule rule, List<string> pipeTypes, List<string> ductTypes)
            {
                _pipeTypes = pipeTypes;
                _ductTypes = ductTypes;
                On = rule.Enabled;
                // Any rule whose IsPipe is false is shown as a duct rule.
                _kind = rule.IsPipe ? "Pipe" : "Duct";
                System = rule.SystemContains ?? "";
                _from = Math.Max(0, rule.MinMm);
                _to = Math.Max(0, rule.MaxMm);
                _type = (rule.InsulationType ?? "").Trim();
                _thickness = Math.Max(0, rule.ThicknessMm);
                // Must run after _kind and _type are set, because it reads both.
                FillChoices();
            }
            /// <summary>
            /// Turns the row back into a new InsulationRule. Duplicate rule uses this to build an
            /// independent copy, and ReadSettings uses it to store the whole table.
            /// </summary>
            public InsulationRule ToRule()
            {
                return new InsulationRule
                {
                    Enabled = On, Kind = _kind, SystemContains = (System ?? "").Trim(),
                    MinMm = _from, MaxMm = _to, InsulationType = _type, ThicknessMm = _thickness
                };
            }
            /// <summary>
            /// Notifies bindings that the named property changed; Status is computed on every read,
            /// so raising "Status" is what makes its column refresh.
            /// </summary>
            void Raise(string name)
            {
                // Copying the handler first keeps a handler removed between the null test and the
                // call from causing a null call.
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Insulation type names read from the document when the window opens; later changes to the
        /// project's types are not seen until the window is opened again.
        /// </summary>
        readonly List<string> _pipeTypes, _ductTypes;
        /// <summary>
        /// Revit selection captured at construction; the "Selected elements" scope always works on
        /// this set, not on what is selected later.
        /// </summary>
        readonly ICollection<ElementId> _selection;
        /// <summary>
        /// The rows bound to the rules grid; its order is the rule priority, and adds, moves and
        /// deletes all go through this collection and then Renumber.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<RuleRow> _rules =
            new System.Collections.ObjectModel.ObservableCollection<RuleRow>();
        /// <summary>
        /// Rows from the last Check, Apply or Remove, shown in the Results grid and used by Export;
        /// it starts empty, so Export refuses to run before a check.
        /// </summary>
        List<InsulationRow> _rows = new List<InsulationRow>();

        /// <summary>
        /// The base class gets the XAML, title and initial size, and exposes Doc, UiDoc, Settings,
        /// Find and Log, which everything below uses.
        /// </summary>
        public InsulationWindow(UIDocument uidoc)
            : base(uidoc, Layout, "Insulation", 1060, 700)
        {
            // Read before Fill, because every RuleRow built by Fill needs both lists.
            _pipeTypes = InsulationEngine.PipeTypeNames(Doc);
            _ductTypes = InsulationEngine.DuctTypeNames(Doc);
            _selection = UiDoc.Selection.GetElementIds();
            // When no rules have been saved yet (Settings.Insulation is null) the default set is
            // shown instead.
            Fill(Settings.Insulation ?? InsulationEngine.Defaults());
            var grid = Find<DataGrid>("inGrid");
            grid.ItemsSource = _rules;
            Find<CheckBox>("inFittings").IsChecked = Settings.InsulationFittings;
            // The full list of type names for the information line at the top of the Run tab,
            // separate from the pipe and duct lists used by the rules.
            var types = InsulationEngine.TypeNames(Doc);
            Find<TextBlock>("inTypes").Text = "Insulation types in this project: "
                + (types.Count > 0 ? string.Join(",  ", types)
                   : "none - make one first (Manage > MEP Settings, or duplicate a type from an insulated pipe or duct).");
            // The view name in the label is read once here; it is not updated if the active view
            // changes while the window is open.
            var workView = WorkView();
            Find<RadioButton>("inScopeView").Content = "The active view"
                + (workView != null ? " (" + workView.Name + ")" : "");
            var scopeSel = Find<RadioButton>("inScopeSel");
            scopeSel.Content = "Selected elements (" + _selection.Count + " selected)";
            // The selection radio button is disabled when nothing was selected at opening, so that
            // scope cannot be chosen.
            scopeSel.IsEnabled = _selection.Count > 0;
            // Restores the saved scope. A saved "Selection" with nothing selected now falls
            // through to the whole model, because the else-if only matches "View".
            if (Settings.InsulationScope == "Selection" && _selection.Count > 0) scopeSel.IsChecked = true;
            else if (Settings.InsulationScope == "View") Find<RadioButton>("inScopeView").IsChecked = true;
            else Find<RadioButton>("inScopeModel").IsChecked = true;
            // Adds a new rule at the end of the table, so it has the lowest priority until it is
            // moved.
            Find<Button>("inAdd").Click += (a, b) =>
            {
                // Commits any cell still being edited, so a half-typed value is stored in its row
                // before the collection changes; each button handler that changes _rules starts
                // this way.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // New rule: ticked, for pipes, with the first project pipe type (empty when there
                // is none), 25 mm thick and From/To left at 0, so it covers every size.
                var row = new RuleRow(new InsulationRule
                {
                    Enabled = true, Kind = "Pipe",
                    InsulationType = _pipeTypes.FirstOrDefault() ?? "", ThicknessMm = 25
                }, _pipeTypes, _ductTypes);
                _rules.Add(row);
                // Renumber before selecting so the new row already shows its number when it
                // scrolls into view.
                Renumber();
                grid.SelectedItem = row;
                grid.ScrollIntoView(row);
            };
            // Duplicates the selected rule directly below it, so the copy starts with the next
            // lower priority.
            Find<Button>("inCopy").Click += (a, b) =>
            {
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                var row = grid.SelectedItem as RuleRow;
                if (row == null) { Log("Select the rule to duplicate first."); return; }
                // Round trip through ToRule gives an independent row; editing the copy leaves the
                // original unchanged.
                var copy = new RuleRow(row.ToRule(), _pipeTypes, _ductTypes);
                _rules.Insert(_rules.IndexOf(row) + 1, copy);
                Renumber();
                grid.SelectedItem = copy;
            };
            // Deletes every selected rule; with nothing selected the loop does nothing and only
            // Renumber runs.
            Find<Button>("inRemoveRule").Click += (a, b) =>
            {
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // ToList takes a snapshot first, because removing rows from _rules changes
                // SelectedItems while it is being enumerated.
                foreach (var row in grid.SelectedItems.OfType<RuleRow>().ToList()) _rules.Remove(row);
                Renumber();
            };
            // Move up and Move down shift the selected rule by one place; see Move.
            Find<Button>("inUp").Click += (a, b) => Move(-1);
            Find<Button>("inDown").Click += (a, b) => Move(1);
            // Replaces the whole table with InsulationEngine.Defaults only after a Yes; the
            // dialog's default button is No.
            Find<Button>("inDefaults").Click += (a, b) =>
            {
                if (System.Windows.MessageBox.Show(this,
                        "Replace all the rules with the default set?",
                        "Insulation rules", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // The pending edit is committed before Fill clears the collection, so the grid is
                // not left editing a row that is about to be removed.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                Fill(InsulationEngine.Defaults());
            };
            // Apply and Check share Start; the flag chooses between InsulationEngine.Apply and
            // InsulationEngine.Check.
            Find<Button>("inRun").Click += (a, b) => Start(true);
            Find<Button>("inCheck").Click += (a, b) => Start(false);
            // Remove works on the chosen scope, not on the rules; see Remove.
            Find<Button>("inRemove").Click += (a, b) => Remove();
            // Passes the Host of each selected result row to ShowInRevit; with no rows selected an
            // empty sequence is passed.
            Find<Button>("inShow").Click += (a, b) => ShowInRevit(Find<DataGrid>("inRows").SelectedItems
                .OfType<InsulationRow>().Select(r => r.Host));
            // Exports the current results; it needs rows from an earlier Check or Apply.
            Find<Button>("inExport").Click += (a, b) =>
            {
                if (_rows.Count == 0) { Log("Check or apply the rules first."); return; }
                // SaveAs returns null when the file dialog is cancelled, and the handler then
                // stops without logging.
                var path = SaveAs("Insulation");
                if (path == null) return;
                // Any failure while writing the file is logged and the window stays open; Opened
                // is only called after a successful export.
                try { InsulationEngine.Export(path, _rows); Opened(path); }
                catch (Exception ex) { Log("ERROR: " + ex.Message); }
            };
        }

        /// <summary>
        /// Replaces every row with the given rules in the given order. Null entries are skipped, so
        /// the numbering counts only the rules that are kept.
        /// </summary>
        void Fill(IEnumerable<InsulationRule> rules)
        {
            _rules.Clear();
            foreach (var rule in rules)
                if (rule != null) _rules.Add(new RuleRow(rule, _pipeTypes, _ductTypes));
            Renumber();
        }

        /// <summary>
        /// Writes the 1-based position into each row's No; with three rules after a delete they
        /// read 1, 2, 3 again.
        /// </summary>
        void Renumber()
        {
            for (int i = 0; i < _rules.Count; i++) _rules[i].No = i + 1;
        }

        /// <summary>
        /// Moves the selected rule by the given step (-1 up, +1 down) and keeps it selected.
        /// </summary>
        void Move(int by)
        {
            var grid = Find<DataGrid>("inGrid");
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var row = grid.SelectedItem as RuleRow;
            if (row == null) { Log("Select the rule to move first."); return; }
            // Example: four rules with the third selected and by = -1 gives from 2 and to 1, so it
            // swaps with the rule above.
            int from = _rules.IndexOf(row), to = from + by;
            // At either end of the table the move does nothing and nothing is logged: the first
            // row moving up gives to = -1.
            if (to < 0 || to >= _rules.Count) return;
            // ObservableCollection.Move keeps the same row object, so the following selection and
            // scroll still find it.
            _rules.Move(from, to);
            Renumber();
            grid.SelectedItem = row;
            grid.ScrollIntoView(row);
        }

        // The chosen work scope, or false (after logging) when there is nothing to work on.
        bool ScopeOf(out View view, out ICollection<ElementId> selection, out string name)
        {
            // The outputs default to the whole-model scope: view and selection both null. The
            // engine therefore gets view only for the active view and selection only for the
            // selection scope.
            view = null;
            selection = null;
            name = "the whole model";
            if (Find<RadioButton>("inScopeSel").IsChecked == true)
            {
                // Guards the case where no radio button state blocks it, such as a scope that was
                // checked before the selection went empty.
                if (_selection.Count == 0)
                {
                    Log("Nothing is selected - select the elements in Revit first, or choose another scope.");
                    return false;
                }
                // The engine gets the set captured when the window opened, not Revit's current
                // selection.
                selection = _selection;
                name = "the " + _selection.Count + " selected element(s)";
            }
            else if (Find<RadioButton>("inScopeView").IsChecked == true)
            {
                view = WorkView();
                // Templates, sheets, schedules and drafting views hold no model elements to
                // collect, so they are refused along with a missing view.
                if (view == null || view.IsTemplate || view is ViewSheet || view is ViewSchedule || view is ViewDrafting)
                {
                    Log("The active view shows no model elements - open a plan, section or 3D view, or choose another scope.");
                    // view is cleared again so the caller never receives a view it was refused.
                    view = null;
                    return false;
                }
                // name only feeds messages; it is not passed to the engine.
                name = "the view '" + view.Name + "'";
            }
            return true;
        }

        /// <summary>
        /// Shared path for Apply rules (apply = true) and Check only (apply = false).
        /// </summary>
        void Start(bool apply)
        {
            View view;
            ICollection<ElementId> selection;
            string name;
            // An empty scope stops here, before settings are saved or work is started.
            if (!ScopeOf(out view, out selection, out name)) return;
            // The engine is given Settings.Insulation and Settings.InsulationFittings rather than
            // the grid rows, so it works with whatever Settings holds after Save; ReadSettings is
            // where the grid and the tick box are copied into Settings.
            Save();
            // The lambda's returned messages go to the base class's Run together with the Progress
            // and Cancelled callbacks, which the engine calls while it works.
            Run(() =>
            {
                List<InsulationRow> rows;
                // Both engine calls take the same arguments and fill rows through the out
                // parameter; only Apply changes the model.
                var messages = apply
                    ? InsulationEngine.Apply(Doc, Settings.Insulation, Settings.InsulationFittings, view, selection, out rows, Progress, Cancelled)
                    : InsulationEngine.Check(Doc, Settings.Insulation, Settings.InsulationFittings, view, selection, out rows, Progress, Cancelled);
                // Rows are shown as part of the same run, so the Results grid matches the messages
                // returned.
                ShowRows(rows);
                return messages;
            });
        }

        /// <summary>
        /// Replaces the Results grid content and its summary line, and keeps the rows for Export.
        /// </summary>
        void ShowRows(List<InsulationRow> rows)
        {
            // A null result is treated as no rows, so Export and the summary never see null.
            _rows = rows ?? new List<InsulationRow>();
            Find<DataGrid>("inRows").ItemsSource = _rows;
            // Counts the rows per Action in alphabetical order: three rows with action A and one
            // with B read "A: 3,  B: 1". With no rows the summary is blank.
            Find<TextBlock>("inSummary").Text = _rows.Count == 0 ? "" :
                string.Join(",  ", _rows.GroupBy(r => r.Action).OrderBy(g => g.Key).Select(g => g.Key + ": " + g.Count()));
            // Switches to the Results tab only when there is something to show; an empty result
            // leaves the current tab open.
            if (_rows.Count > 0) ShowTab("tabResults");
        }

        /// <summary>
        /// Deletes the insulation in the chosen scope regardless of the rules, after counting it
        /// and asking.
        /// </summary>
        void Remove()
        {
            View view;
            ICollection<ElementId> selection;
            string name;
            if (!ScopeOf(out view, out selection, out name)) return;
            int count;
            // Counting happens before the confirmation so the question can give the number; a
            // failure here is logged and nothing is deleted.
            try { count = InsulationEngine.InsulationIn(Doc, view, selection).Count; }
            catch (Exception ex) { Log("ERROR: " + ex.Message); return; }
            // Nothing to delete: only a log line, no dialog.
            if (count == 0) { Log("There is no insulation in " + name + "."); return; }
            // The default button is No, so pressing Enter at the prompt cancels.
            if (System.Windows.MessageBox.Show(this,
                    "Remove the insulation of " + count + " element(s) in " + name + "?\n\n"
                    + "This deletes every pipe and duct insulation there, not only what the rules added.",
                    "Remove insulation", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The deletion runs through the same Run wrapper as Apply, with progress and cancel.
            Run(() =>
            {
                var messages = InsulationEngine.Remove(Doc, view, selection, Progress, Cancelled);
                // The Results grid is emptied so rows from an earlier check, whose insulation may
                // now be gone, cannot be shown or exported.
                ShowRows(new List<InsulationRow>());
                return messages;
            });
        }

        /// <summary>
        /// Copies the window's state into Settings: the rule table in grid order, the fittings tick
        /// box and the scope.
        /// </summary>
        protected override void ReadSettings()
        {
            var grid = Find<DataGrid>("inGrid");
            // Commits a cell still being edited, so a value typed but not confirmed is included in
            // the stored rules.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Grid order becomes the stored priority order; disabled rules are kept as well, with
            // Enabled false.
            Settings.Insulation = _rules.Select(r => r.ToRule()).ToList();
            Settings.InsulationFittings = Find<CheckBox>("inFittings").IsChecked == true;
            // These three strings are the ones the constructor checks when restoring the scope;
            // anything else reads as "Model".
            Settings.InsulationScope = Find<RadioButton>("inScopeSel").IsChecked == true ? "Selection"
                : Find<RadioButton>("inScopeView").IsChecked == true ? "View" : "Model";
        }
    }
}
