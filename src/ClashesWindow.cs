/*
 * Loads a clash report into rows, lets the user filter, tick and annotate them, and sends the
 * chosen clashes' elements to Revit. LoadFile reads a report through ClashEngine and keeps four
 * pieces of shared state: the file path, every row, the load info and a signature of the saved
 * state. It then rebuilds the combo filters (FillFilters), the visible grid (Fill, through the
 * Shown filter) and the per-test summary (ShowSummary). Every filter control calls Fill. Before a
 * reload, a new report or closing would drop the current rows, KeepChanges or the Closing handler
 * compare ClashEngine.StateSignature with that saved signature. When they differ they save first,
 * and ask the user only when saving fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MEPFilterManager
{
    // Modeless window: loads a Navisworks clash report, lists its clashes, and
    // shows the clashing elements of the open model in Revit.
    public class ClashesWindow : ToolWindowBase
    {
        /// <summary>
        /// The window's whole visual tree, handed to the base constructor. Code finds elements by
        /// their x:Name (cGrid, cTests, cModels, cTest, cStatus, cFind, cHide, cMine, cWarn, cFile,
        /// cCount, tabResults and the buttons), so renaming one here breaks the matching Find call.
        /// The column bindings expect row objects with properties such as Test, Total, Resolved,
        /// Ids-derived InModel, ThisModel and Note. cWarn starts collapsed; ShowSummary alone turns
        /// it on when it has a hint.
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

  <Border Style='{StaticResource TitleBlock}'><DockPanel><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Author'/><TextBlock Style='{StaticResource TbVal}' Text='Jordan Blake'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Version'/><TextBlock Style='{StaticResource TbVal}' Text='1.5.1'/></StackPanel></Border><Border DockPanel.Dock='Right' Style='{StaticResource TbCell}'><StackPanel><TextBlock Style='{StaticResource TbKey}' Text='Project'/><TextBlock x:Name='tbProject' Style='{StaticResource TbVal}'/></StackPanel></Border><StackPanel Margin='16,9,16,9' VerticalAlignment='Center'><TextBlock Style='{StaticResource TbName}' Text='Navis Clashes'/><TextBlock Style='{StaticResource TbScope}' Text='Work through a Navisworks clash report inside Revit'/></StackPanel></DockPanel></Border>

  <TabControl x:Name='tabs' Grid.Row='1' Margin='12,12,12,0' Padding='0' BorderThickness='0' Background='Transparent'>

    <TabItem Header='Report'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <StackPanel DockPanel.Dock='Top'>
            <TextBlock Style='{StaticResource H}' Text='Clash report'/>
            <TextBlock x:Name='cFile' Style='{StaticResource Label}' TextWrapping='Wrap' Margin='0,0,0,10'
                       Text='No report loaded. Export one from Navisworks as XML (the About tab has the steps), then load it here.'/>
            <WrapPanel Margin='0,0,0,10'>
              <Button x:Name='cLoad' Style='{StaticResource Primary}' Content='Load clash report (XML)...'/>
              <Button x:Name='cReload' Content='Read the file again'/>
            </WrapPanel>
            <TextBlock x:Name='cWarn' TextWrapping='Wrap' FontWeight='SemiBold' Margin='0,0,0,10' Visibility='Collapsed'/>
          </StackPanel>
          <Grid>
            <Grid.ColumnDefinitions><ColumnDefinition Width='3*'/><ColumnDefinition Width='2*'/></Grid.ColumnDefinitions>
            <DockPanel Margin='0,0,12,0'>
              <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Tests in the report' Margin='0,0,0,6'/>
              <TextBlock DockPanel.Dock='Bottom' Style='{StaticResource Label}' Margin='0,6,0,0' TextWrapping='Wrap'
                         Text='New to Resolved are the Navisworks statuses in the report. Resolved here counts the clashes ticked in this tool. Double-click a test to list its clashes.'/>
              <DataGrid x:Name='cTests' IsReadOnly='True' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended'>
                <DataGrid.Columns>
                  <DataGridTextColumn Header='Test' Binding='{Binding Test}' Width='*'/>
                  <DataGridTextColumn Header='Clashes' Binding='{Binding Total}' Width='60'/>
                  <DataGridTextColumn Header='New' Binding='{Binding New}' Width='48'/>
                  <DataGridTextColumn Header='Active' Binding='{Binding Active}' Width='52'/>
                  <DataGridTextColumn Header='Reviewed' Binding='{Binding Reviewed}' Width='66'/>
                  <DataGridTextColumn Header='Approved' Binding='{Binding Approved}' Width='66'/>
                  <DataGridTextColumn Header='Resolved' Binding='{Binding Resolved}' Width='64'/>
                  <DataGridTextColumn Header='In this model' Binding='{Binding InModel}' Width='86'/>
                  <DataGridTextColumn Header='Resolved here' Binding='{Binding Done}' Width='90'/>
                </DataGrid.Columns>
              </DataGrid>
            </DockPanel>
            <DockPanel Grid.Column='1'>
              <TextBlock DockPanel.Dock='Top' Style='{StaticResource H}' Text='Models named in the report' Margin='0,0,0,6'/>
              <TextBlock DockPanel.Dock='Bottom' Style='{StaticResource Label}' Margin='0,6,0,0' TextWrapping='Wrap'
                         Text='Element ids are looked up only for the files ticked as this model. A file is ticked by itself when it has the name of the open model. Tick another file only when you know it was exported from this model.'/>
              <DataGrid x:Name='cModels' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended'>
                <DataGrid.Columns>
                  <DataGridTemplateColumn Header='This model' Width='78'>
                    <DataGridTemplateColumn.CellTemplate><DataTemplate>
                      <CheckBox IsChecked='{Binding ThisModel, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' Margin='0'/>
                    </DataTemplate></DataGridTemplateColumn.CellTemplate>
                  </DataGridTemplateColumn>
                  <DataGridTextColumn Header='File' Binding='{Binding File}' Width='*' IsReadOnly='True'/>
                  <DataGridTextColumn Header='Clash items' Binding='{Binding Items}' Width='80' IsReadOnly='True'/>
                </DataGrid.Columns>
              </DataGrid>
            </DockPanel>
          </Grid>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem x:Name='tabResults' Header='Clashes'>
      <Border Style='{StaticResource Plain}'>
        <DockPanel>
          <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,6'>
            <TextBlock Style='{StaticResource Label}' Text='Test  '/>
            <ComboBox x:Name='cTest' Width='190' Padding='8,4' Margin='0,0,12,4'/>
            <TextBlock Style='{StaticResource Label}' Text='Navisworks status  '/>
            <ComboBox x:Name='cStatus' Width='120' Padding='8,4' Margin='0,0,12,4'/>
            <TextBlock Style='{StaticResource Label}' Text='Find  '/>
            <TextBox x:Name='cFind' Width='150' Margin='0,0,12,4'/>
            <CheckBox x:Name='cHide' Content='Hide resolved' Margin='0,0,12,4'/>
            <CheckBox x:Name='cMine' Content='Only clashes with elements in this model' Margin='0,0,12,4'/>
          </WrapPanel>
          <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
            <Button x:Name='cBox' Content='Open in a 3D section box' Margin='0,0,6,4'/>
            <Button x:Name='cShow' Content='Show in Revit' Margin='0,0,6,4'/>
            <Button x:Name='cDone' Content='Mark resolved' Margin='0,0,6,4'/>
            <Button x:Name='cOpen' Content='Mark not resolved' Margin='0,0,6,4'/>
            <Button x:Name='cSave' Content='Save status' Margin='0,0,6,4'/>
            <Button x:Name='cExport' Content='Export to Excel...' Margin='0,0,6,4'/>
            <TextBlock x:Name='cCount' Style='{StaticResource Label}' Margin='6,0,0,4'/>
          </WrapPanel>
          <DataGrid x:Name='cGrid' AutoGenerateColumns='False' CanUserAddRows='False' HeadersVisibility='Column' RowHeight='26' BorderThickness='1' Background='White' SelectionMode='Extended'>
            <DataGrid.Columns>
              <DataGridTemplateColumn Header='Resolved' Width='65' SortMemberPath='Resolved'>
                <DataGridTemplateColumn.CellTemplate><DataTemplate>
                  <CheckBox IsChecked='{Binding Resolved, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' HorizontalAlignment='Center' Margin='0'/>
                </DataTemplate></DataGridTemplateColumn.CellTemplate>
              </DataGridTemplateColumn>
              <DataGridTextColumn Header='Test' Binding='{Binding Test}' Width='110' IsReadOnly='True'/>
              <DataGridTextColumn Header='Group' Binding='{Binding Group}' Width='90' IsReadOnly='True'/>
              <DataGridTextColumn Header='Clash' Binding='{Binding Name}' Width='75' IsReadOnly='True'/>
              <DataGridTextColumn Header='Status' Binding='{Binding Status}' Width='65' IsReadOnly='True'/>
              <DataGridTextColumn Header='Distance' Binding='{Binding Distance}' Width='70' IsReadOnly='True'/>
              <DataGridTextColumn Header='Grid location' Binding='{Binding GridLocation}' Width='100' IsReadOnly='True'/>
              <DataGridTextColumn Header='Item 1' Binding='{Binding ItemA}' Width='2*' IsReadOnly='True'/>
              <DataGridTextColumn Header='Item 2' Binding='{Binding ItemB}' Width='2*' IsReadOnly='True'/>
              <DataGridTextColumn Header='In this model' Binding='{Binding InModel}' Width='105' IsReadOnly='True'/>
              <DataGridTextColumn Header='Note' Binding='{Binding Note}' Width='2*'/>
            </DataGrid.Columns>
          </DataGrid>
        </DockPanel>
      </Border>
    </TabItem>

    <TabItem Header='About'>
      <Border Style='{StaticResource Plain}'>
        <StackPanel MaxWidth='760' HorizontalAlignment='Left'>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='How to get the report out of Navisworks Manage:'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='1. Open the Clash Detective window and run the tests.   2. Go to its Report tab.   3. Under Contents keep Item Path and Element ID ticked - this tool needs them to find the elements.   4. Report Type: Current test or All tests (combined).   5. Report Format: XML.   6. Press Write Report and save the file.   7. Here: Load clash report and pick that file.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='The tool finds the clashing elements by their Revit element id, and only for the report files that belong to the open model, because the same id means another element in another model. The Report tab lists the files named in the report and warns when none of them is the open model.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Tick Resolved and write notes in the list. They are kept in a file next to the report (report name + .lanmeto.json), saved by Save status and when the window closes, and read again the next time the report is loaded. A damaged status file is never overwritten without asking. The report itself is never changed, and the statuses inside Navisworks are not changed either.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Show in Revit closes the window and selects the elements of the selected clashes. The tool opens again on the same report and the same clash.'/>
          <TextBlock TextWrapping='Wrap' Margin='0,0,0,8' Text='Open in a 3D section box is the only action that changes the model: it sets the section box of the 3D view named AT Clash (made when missing) around the selected clashes with a 1 m margin and opens that view. The box sits at the clash point of the report when that point lies on the clash elements, else where the two elements overlap, else around the elements. It is one Revit step named AT Tools - Clash view; to undo it use Undo in Revit.'/>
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
        /// Path of the report now shown; stays null until a load succeeds. Handlers treat null as
        /// "nothing loaded" and then skip saving, reloading and remembering the file in settings.
        /// </summary>
        string _file;
        /// <summary>
        /// Every clash of the loaded report, unfiltered. The grid only ever shows a filtered list
        /// built from this by Shown, but the row objects are shared, so ticking Resolved in the
        /// grid changes these rows directly. A load replaces the list as a whole.
        /// </summary>
        List<ClashRow> _rows = new List<ClashRow>();
        /// <summary>
        /// Load details taken from ClashEngine.LastLoad: the model sources bound to the models
        /// grid, other model names, whether the report names its files, and whether the saved
        /// status could be read.
        /// </summary>
        ClashEngine.LoadInfo _info = new ClashEngine.LoadInfo();
        /// <summary>
        /// Signature of the Resolved and Note state as last loaded or saved. Unsaved changes are
        /// detected by comparing it with the current signature rather than by tracking edits. Its
        /// empty start value is never compared, because every comparison first checks that a file
        /// is loaded.
        /// </summary>
        string _saved = "";
        /// <summary>
        /// Set while FillFilters clears and refills the combo boxes. Each Clear and Add can raise
        /// SelectionChanged, which would otherwise run Fill several times against half-built
        /// filters.
        /// </summary>
        bool _filling;
        /// <summary>
        /// First entry of each combo box; Shown treats either one, like no selection at all, as "no
        /// filter".
        /// </summary>
        const string AllTests = "All tests", AllStatuses = "All statuses";

        /// <summary>
        /// Sets up the window: restores the two checkbox settings, wires every control to its
        /// handler, and on the same model reopens the last report once the window is idle.
        /// </summary>
        public ClashesWindow(UIDocument uidoc)
            : base(uidoc, Layout, "Navis Clashes", 1180, 720)
        {
            // Fetched once and captured by the Save, Export and Closing handlers, which all commit
            // a pending cell edit before reading the rows.
            var grid = Find<System.Windows.Controls.DataGrid>("cGrid");
            // The checkboxes react to Click, which only fires on user input, so restoring their
            // state here does not run Fill.
            Find<System.Windows.Controls.CheckBox>("cHide").IsChecked = Settings.ClashHideResolved;
            Find<System.Windows.Controls.CheckBox>("cMine").IsChecked = Settings.ClashOnlyThisModel;
            Find<System.Windows.Controls.TextBlock>("cWarn").Foreground = Ui.B("#94600A");
            // With no rows yet this leaves only the two "All" entries, each selected, so the
            // filters have a valid pick before any report is loaded.
            FillFilters();

            // Every filter change rebuilds the grid from _rows. The Find box refilters on each
            // keystroke, and the combo handlers are muted by _filling while FillFilters runs.
            Find<System.Windows.Controls.CheckBox>("cHide").Click += delegate { Fill(); };
            Find<System.Windows.Controls.CheckBox>("cMine").Click += delegate { Fill(); };
            Find<System.Windows.Controls.ComboBox>("cTest").SelectionChanged += delegate { Fill(); };
            Find<System.Windows.Controls.ComboBox>("cStatus").SelectionChanged += delegate { Fill(); };
            Find<System.Windows.Controls.TextBox>("cFind").TextChanged += delegate { Fill(); };

            // The dialog opens in the folder of the current or last report when that folder still
            // exists, otherwise in the model's default folder.
            Find<System.Windows.Controls.Button>("cLoad").Click += delegate
            {
                string start = _file ?? Settings.ClashLastFile;
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Navisworks clash report (*.xml)|*.xml";
                dlg.InitialDirectory = !string.IsNullOrEmpty(start) && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(start))
                    ? System.IO.Path.GetDirectoryName(start) : RevitCommon.DefaultFolder(Doc);
                // KeepChanges runs only after a file is picked, so cancelling the dialog never
                // prompts about unsaved ticks. If KeepChanges returns false, the old report stays.
                if (dlg.ShowDialog(this) == true && KeepChanges()) LoadFile(dlg.FileName, null);
            };
            // Rereads the same file and reselects the clash that was selected. A key is used
            // rather than the row itself, because the reload creates new row objects.
            Find<System.Windows.Controls.Button>("cReload").Click += delegate
            {
                if (_file == null) { Log("Load a report first."); return; }
                if (!KeepChanges()) return;
                // SelectedKey is read before LoadFile replaces the rows and the grid.
                LoadFile(_file, SelectedKey());
            };
            // Double-clicking a test narrows the Clashes tab to it. Setting the combo's
            // SelectedItem raises SelectionChanged, so the grid is refilled before the tab is
            // shown.
            Find<System.Windows.Controls.DataGrid>("cTests").MouseDoubleClick += delegate
            {
                var row = Find<System.Windows.Controls.DataGrid>("cTests").SelectedItem as ClashTestRow;
                if (row == null) return;
                // When the test name is not among the combo's items, the filter falls back to All
                // tests instead of leaving a stale pick.
                Find<System.Windows.Controls.ComboBox>("cTest").SelectedItem =
                    Find<System.Windows.Controls.ComboBox>("cTest").Items.Contains(row.Test) ? row.Test : AllTests;
                ShowTab("tabResults");
            };
            // Hands every element id of all selected clashes to the base class in one flat
            // sequence. Clashes without ids in this model add nothing.
            Find<System.Windows.Controls.Button>("cShow").Click += delegate
            {
                ShowInRevit(SelectedRows().SelectMany(c => c.Ids));
            };
            // Boxes only clashes that have elements in this model. On success it records the view
            // and the element ids, then closes the window.
            Find<System.Windows.Controls.Button>("cBox").Click += delegate
            {
                var rows = SelectedRows().Where(c => c.Ids.Count > 0).ToList();
                if (rows.Count == 0) { Log("Select clashes that have elements in this model first."); return; }
                try
                {
                    List<ElementId> shown;
                    View3D view = ClashEngine.SectionBox(Doc, rows, out shown, false);
                    // A null view means ClashEngine found nothing with extent to put a box around;
                    // the window stays open.
                    if (view == null) { Log("Those elements have no size to box."); return; }
                    // Set before Close so the Closing handler can clear both again when the user
                    // cancels the close over an unsaved status.
                    OpenView = view.Id;
                    ShowIds = shown;
                    Close();
                }
                catch (Exception ex) { Log("ERROR: " + ex.Message); }
            };
            Find<System.Windows.Controls.Button>("cDone").Click += delegate { Mark(true); };
            Find<System.Windows.Controls.Button>("cOpen").Click += delegate { Mark(false); };
            // Commits the cell being edited first, so a half-typed note or a just-clicked checkbox
            // is part of the saved rows. The summary is refreshed only after a successful save.
            // The message is logged whether the save worked or not.
            Find<System.Windows.Controls.Button>("cSave").Click += delegate
            {
                if (_file == null) { Log("Load a report first."); return; }
                grid.CommitEdit();
                string msg;
                if (SaveState(true, out msg)) ShowSummary();
                Log(msg);
            };
            // Exports the rows the filters show to the Clashes sheet, with a summary built from
            // all rows. SaveAs returns null when the user cancels.
            Find<System.Windows.Controls.Button>("cExport").Click += delegate
            {
                if (_rows.Count == 0) { Log("Load a report first."); return; }
                grid.CommitEdit();
                var shown = Shown();
                string path = SaveAs("Clashes");
                if (path == null) return;
                try
                {
                    ClashEngine.Export(path, shown, ClashEngine.Summary(_rows));
                    Opened(path);
                    // The extra log line appears only when filters hid rows. For example, 40 shown
                    // of 120 reports that the Clashes sheet has 40 while the summary counts all
                    // 120.
                    if (shown.Count < _rows.Count)
                        Log(new[] { "Saved " + path, "The Clashes sheet has the " + shown.Count + " clash(es) shown by the filters; the Summary sheet counts all " + _rows.Count + "." });
                }
                catch (Exception ex) { Log("ERROR: " + ex.Message); }
            };

            // Saves unsaved Resolved and Note changes on close. When the signature matches the
            // saved one, nothing is written. When saving fails, a Yes/No box defaulting to No
            // decides. No keeps the window open.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Another handler may already have cancelled the close, and with no report loaded
                // there is nothing to save.
                if (e.Cancel || _file == null) return;
                grid.CommitEdit();
                string msg;
                // SaveState is called with ask set, so a damaged status file can raise its own
                // overwrite prompt before this close prompt appears.
                if (ClashEngine.StateSignature(_rows) != _saved && !SaveState(true, out msg))
                {
                    if (System.Windows.MessageBox.Show(this, msg + "\n\nClose anyway and lose the changes to Resolved and Note?",
                        "Navis Clashes", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                    {
                        e.Cancel = true;
                        ShowIds = null;    // the user stays here: nothing was picked, so the view is not followed to Revit
                        OpenView = null;
                        Log(msg);
                    }
                }
            };

            // carry on where the previous run was left off
            string lastFile = Settings.ClashLastFile;
            // The last report is reopened only if it was used with a model of the same title and
            // the file still exists.
            if (!string.IsNullOrEmpty(lastFile) && Settings.ClashLastModel == Doc.Title
                && System.IO.File.Exists(lastFile))
            {
                string lastKey = Settings.ClashLastKey;
                // The key is captured now. The load is queued at ApplicationIdle after Loaded, so
                // the window is shown and laid out before the report is read and a row is
                // selected.
                Loaded += (delegate
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        new Action(delegate { LoadFile(lastFile, lastKey); }));
                });
            }
        }

        /// <summary>
        /// Copies the selected rows into a new list, so later refills of the grid do not change
        /// what a caller is working on.
        /// </summary>
        List<ClashRow> SelectedRows()
        {
            return Find<System.Windows.Controls.DataGrid>("cGrid").SelectedItems.OfType<ClashRow>().ToList();
        }

        // the clash a rebuilt window should put focus back on
        string SelectedKey()
        {
            // SelectedItem is the single current item even with several rows selected; no
            // selection gives a null key.
            var row = Find<System.Windows.Controls.DataGrid>("cGrid").SelectedItem as ClashRow;
            return row == null ? null : ClashEngine.Key(row);
        }

        // Before another report replaces the rows: save ticks that were not saved.
        // True = nothing is lost or the user agreed to lose it; false = keep the old state.
        bool KeepChanges()
        {
            // With no report loaded there are no ticks to lose.
            if (_file == null) return true;
            Find<System.Windows.Controls.DataGrid>("cGrid").CommitEdit();
            string msg;
            // Saves only when the state changed. Ticks are lost only if the save fails and the
            // user then answers Yes; the default No keeps the current report.
            if (ClashEngine.StateSignature(_rows) != _saved && !SaveState(true, out msg))
                return System.Windows.MessageBox.Show(this, msg + "\n\nGo on and lose the changes to Resolved and Note?",
                    "Navis Clashes", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
            return true;
        }

        // Save the clash statuses; the caller decides what to do with the returned message
        bool SaveState(bool ask, out string message)
        {
            // ClashEngine.SaveState signals with InvalidOperationException that it will not
            // replace the existing status file. The message says the file is damaged. With ask
            // set, the user may confirm, and the call is repeated with overwrite set to true.
            // Without ask, the save fails. This catch must stay above the general one, which would
            // otherwise take the exception.
            try { ClashEngine.SaveState(_file, _rows); }
            catch (InvalidOperationException ex)
            {
                if (!ask || System.Windows.MessageBox.Show(this, ex.Message + "\n\nOverwrite it with the status shown here?",
                        "Save clash status", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                { message = "Not saved: " + ex.Message; return false; }
                try { ClashEngine.SaveState(_file, _rows, true); }
                catch (Exception ex2) { message = "The clash status could not be saved: " + ex2.Message; return false; }
            }
            catch (Exception ex) { message = "The clash status could not be saved next to the report: " + ex.Message; return false; }
            // Recording the new signature makes later close or reload checks skip saving until a
            // row changes again.
            _saved = ClashEngine.StateSignature(_rows);
            message = "Saved the status of " + _rows.Count + " clash(es) next to the report.";
            return true;
        }

        // Read the report and its saved status, then fill the window.
        void LoadFile(string path, string selectKey)
        {
            // Does the load inside the base class's Run and returns the lines Run is to report. A
            // report that ClashEngine rejects as invalid data yields a single error line. The
            // current report's fields are assigned only after Load succeeds, so a failed load
            // leaves the previous report in place.
            Run(delegate
            {
                List<ClashRow> rows;
                try { rows = ClashEngine.Load(Doc, path); }
                catch (System.IO.InvalidDataException ex) { return new List<string> { "ERROR: " + ex.Message }; }

                // LastLoad must be read straight after Load, since it describes that load.
                _file = path; _rows = rows; _info = ClashEngine.LastLoad;
                // A freshly loaded state counts as saved, so closing right after a load writes
                // nothing.
                _saved = ClashEngine.StateSignature(rows);
                // Ticking or unticking "This model" on a source in the models grid calls
                // ModelsChanged, which looks the element ids up again.
                foreach (var src in _info.Sources) src.Changed = ModelsChanged;
                Find<System.Windows.Controls.TextBlock>("cFile").Text = _file;
                Find<System.Windows.Controls.DataGrid>("cModels").ItemsSource = _info.Sources;
                // The filters are refilled before Fill so the grid is built from combo items that
                // exist in the new report. Previous picks survive only when still present.
                FillFilters();
                Fill();
                ShowSummary();
                // Select searches the list Fill just put into the grid, so a clash hidden by the
                // current filters is not reselected.
                if (selectKey != null) Select(selectKey);
                // The Clashes tab is opened only when at least one clash has elements in this
                // model. Otherwise the Report tab with its warning stays in view.
                if (rows.Count > 0 && rows.Exists(c => c.Ids.Count > 0)) ShowTab("tabResults");

                var msgs = new List<string>();
                // For example, 120 rows across 3 distinct test names, 80 with ids here and 10
                // ticked, give "120 clash(es) read in 3 test(s): 80 with elements in this model,
                // 10 resolved."
                msgs.Add(_rows.Count + " clash(es) read in " + _rows.Select(c => c.Test).Distinct().Count() + " test(s): "
                    + _rows.Count(c => c.Ids.Count > 0) + " with elements in this model, " + _rows.Count(c => c.Resolved) + " resolved.");
                if (_rows.Count == 0) msgs.Add("The report has clash tests but no clash results - run the tests in Navisworks and write the report again.");
                // Names at most five other models, then adds ", ..." when there are more.
                if (_info.OtherModels.Count > 0)
                    msgs.Add("The report also names other models (" + string.Join(", ", _info.OtherModels.Take(5).ToArray()) + (_info.OtherModels.Count > 5 ? ", ..." : "") + ") - their elements cannot be shown from this model.");
                if (_info.StateLoadFailed) msgs.Add("WARNING: " + _info.StateLoadError + " Resolved flags and notes start empty; saving asks before overwriting the damaged file.");
                return msgs;
            });
        }

        // A report file was ticked or unticked as this model: look the element ids up again.
        void ModelsChanged()
        {
            // Lets ClashEngine redo the id lookup for the same rows with the updated source ticks.
            // Fill, ShowSummary and the log line then read each row's Ids afresh.
            ClashEngine.Resolve(Doc, _rows, _info);
            Fill();
            ShowSummary();
            Log(_rows.Count(c => c.Ids.Count > 0) + " of " + _rows.Count + " clash(es) now have elements in this model.");
        }

        void ShowSummary()
        {
            // A new summary list is bound each time, so the per-test counts, including Resolved
            // here, follow the rows.
            Find<System.Windows.Controls.DataGrid>("cTests").ItemsSource = ClashEngine.Summary(_rows);
            string hint = "";
            int mine = _rows.Count(c => c.Ids.Count > 0);
            // The hint covers two cases; otherwise it is empty and the warning is collapsed. With
            // rows but none in this model, the text depends on whether the report lists source
            // files. With some rows found but no model names in the report, it gives the found
            // count, e.g. "30 of 120". An empty report gives no hint.
            if (_rows.Count > 0 && mine == 0)
                hint = "None of the " + _rows.Count + " clashes has an element of the open model (" + _info.ModelName + "). "
                    + (_info.Sources.Count > 0
                        ? "The report names other files. Open the model the report was made from, or tick the file that was exported from this model in the list on the right."
                        : "The report does not say which files it was made from and its element ids are not in this model. Open the model the report was made from.");
            else if (_rows.Count > 0 && _info.NoModelNames)
                hint = "The report does not name its source files (Item Path was not ticked when it was written), so the "
                    + "element ids were looked up in the open model without a check. Make sure the report belongs to this model: "
                    + mine + " of " + _rows.Count + " clashes were found here.";
            var warn = Find<System.Windows.Controls.TextBlock>("cWarn");
            warn.Text = hint;
            warn.Visibility = hint.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds both combo lists from the current rows while keeping the user's picks where
        /// they still exist.
        /// </summary>
        void FillFilters()
        {
            _filling = true;
            try
            {
                var tests = Find<System.Windows.Controls.ComboBox>("cTest");
                var statuses = Find<System.Windows.Controls.ComboBox>("cStatus");
                // The old picks are read before Clear, which drops the selection.
                object pickT = tests.SelectedItem, pickS = statuses.SelectedItem;
                tests.Items.Clear(); tests.Items.Add(AllTests);
                // Test names keep the order of their first clash and are compared exactly.
                foreach (string t in _rows.Select(c => c.Test).Distinct()) tests.Items.Add(t);
                statuses.Items.Clear(); statuses.Items.Add(AllStatuses);
                // Statuses skip empty values and are merged and sorted without regard to case.
                // "Active" and "active" give one entry in the spelling seen first.
                foreach (string s in _rows.Select(c => c.Status).Where(s => s.Length > 0)
                                          .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                    statuses.Items.Add(s);
                // Items.Contains compares strings by value, so a pick of the same text in the new
                // report is kept; otherwise the "All" entry is selected.
                tests.SelectedItem = pickT != null && tests.Items.Contains(pickT) ? pickT : AllTests;
                statuses.SelectedItem = pickS != null && statuses.Items.Contains(pickS) ? pickS : AllStatuses;
            }
            finally { _filling = false; }
        }

        /// <summary>
        /// Applies every filter with AND: hide resolved, only rows with ids here, the test pick
        /// (exact), the status pick (case-insensitive, as the combo was built), and the find text.
        /// The find text is matched anywhere in name, group, test, items, grid location and note
        /// joined by spaces. For example, "duct" matches a row whose ItemA contains "Duct". The
        /// joined search text could also match across the space between two fields.
        /// </summary>
        List<ClashRow> Shown()
        {
            string pickT = Find<System.Windows.Controls.ComboBox>("cTest").SelectedItem as string;
            string pickS = Find<System.Windows.Controls.ComboBox>("cStatus").SelectedItem as string;
            // Leading and trailing spaces are ignored, so a find box of only spaces filters
            // nothing.
            string find = Find<System.Windows.Controls.TextBox>("cFind").Text.Trim();
            bool hide = Find<System.Windows.Controls.CheckBox>("cHide").IsChecked == true;
            bool mine = Find<System.Windows.Controls.CheckBox>("cMine").IsChecked == true;
            return _rows.Where(c => !(hide && c.Resolved)
                && !(mine && c.Ids.Count == 0)
                && (pickT == null || pickT == AllTests || c.Test == pickT)
                && (pickS == null || pickS == AllStatuses || string.Equals(c.Status, pickS, StringComparison.OrdinalIgnoreCase))
                && (find.Length == 0 || (string.Join(" ", new[] { c.Name, c.Group, c.Test, c.ItemA, c.ItemB, c.GridLocation, c.Note })
                    .IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)))
                .ToList();
        }

        /// <summary>
        /// Refills the grid from Shown and updates the count line. Skipped while FillFilters is
        /// running.
        /// </summary>
        void Fill()
        {
            if (_filling) return;
            var grid = Find<System.Windows.Controls.DataGrid>("cGrid");
            // Commits the pending edit before ItemsSource is replaced, so the value being typed
            // lands on its row instead of being dropped with the old list.
            grid.CommitEdit();
            var keep = grid.SelectedItem as ClashRow;
            var shown = Shown();
            grid.ItemsSource = shown;
            // The selection is kept by reference, which works because the filtered list reuses the
            // same row objects. It is dropped when the new filter hides that row.
            if (keep != null && shown.Contains(keep)) { grid.SelectedItem = keep; grid.ScrollIntoView(keep); }
            Find<System.Windows.Controls.TextBlock>("cCount").Text =
                _rows.Count == 0 ? "" : "Showing " + shown.Count + " of " + _rows.Count + ", " + _rows.Count(c => !c.Resolved) + " not resolved";
        }

        /// <summary>
        /// Selects the first shown clash whose ClashEngine key matches. Only the list Fill bound to
        /// the grid is searched, so a filtered-out clash is not found and nothing changes.
        /// </summary>
        void Select(string key)
        {
            var grid = Find<System.Windows.Controls.DataGrid>("cGrid");
            var list = grid.ItemsSource as List<ClashRow>;
            ClashRow row = list == null ? null : list.FirstOrDefault(c => ClashEngine.Key(c) == key);
            if (row != null) { grid.SelectedItem = row; grid.ScrollIntoView(row); }
        }

        /// <summary>
        /// Sets Resolved on all selected rows at once without saving. Fill then reapplies the
        /// filters, so with Hide resolved ticked the marked rows vanish from the grid.
        /// </summary>
        void Mark(bool resolved)
        {
            // Commits first, so a checkbox clicked in the grid just before does not overwrite the
            // value set here afterwards.
            Find<System.Windows.Controls.DataGrid>("cGrid").CommitEdit();
            var rows = SelectedRows();
            if (rows.Count == 0) { Log("Select the clashes first."); return; }
            foreach (var c in rows) c.Resolved = resolved;
            Fill();
            ShowSummary();
            Log(rows.Count + " clash(es) marked " + (resolved ? "resolved" : "not resolved") + ". Save status, or close the window, to keep it.");
        }

        /// <summary>
        /// Stores the checkbox states, and for a loaded report the file, the model title and the
        /// selected clash, for the next opening. With nothing selected, the previously stored key
        /// is kept.
        /// </summary>
        protected override void ReadSettings()
        {
            Settings.ClashHideResolved = Find<System.Windows.Controls.CheckBox>("cHide").IsChecked == true;
            Settings.ClashOnlyThisModel = Find<System.Windows.Controls.CheckBox>("cMine").IsChecked == true;
            if (_file != null) { Settings.ClashLastFile = _file; Settings.ClashLastModel = Doc.Title; Settings.ClashLastKey = SelectedKey() ?? Settings.ClashLastKey; }
        }
    }
}
