/*
 * Starts the program and describes its single window. Main reads the command line to choose
 * between an interactive launch and a one-shot picture of a tab. It then creates the WPF
 * Application, builds a MainApp from those two values and runs its window until it closes. The
 * Xaml constant lays out a toolbar of job buttons with a restore-point check box, a status line
 * with a busy dot above a read-only log, and a TabControl of seven tabs, each holding a ListView
 * whose columns bind by property name to the row classes. Check-box columns bind IsChecked, which
 * WPF binds two-way by default, so ticking a box writes the row's Checked property. WindowTests
 * pins every x:Name in the markup and the tab each one sits in, so renaming or moving an element
 * means changing that test too.
 */
using System;
using System.Windows;

namespace Deckhand
{
    public partial class MainApp
    {
        /// <summary>
        /// Deckhand.exe opens the window; Deckhand.exe --shot FILE.png TAB saves a picture of tab
        /// TAB and closes.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Stays null unless the command line asks for a shot; null together with tab 0 is what
            // the MainApp constructor receives for an ordinary interactive launch.
            string shotPath = null;
            // Passed to the constructor unchanged when no shot is requested; only the third
            // argument sets it.
            int shotTab = 0;
            // The match is strict: exactly three arguments, and a first argument equal to "--shot"
            // under ordinal, case-sensitive comparison. Anything else falls through to the
            // interactive window with no message. For example, "Deckhand.exe --shot a.png" (two
            // arguments) and "Deckhand.exe --Shot a.png 2" both just open the window.
            if (args.Length == 3 && args[0] == "--shot")
            {
                // Taken verbatim; nothing here checks that the folder exists or that the name ends
                // in .png.
                shotPath = args[1];
                // int.Parse uses the current culture and throws on bad input: "3" gives 3, while
                // "x" or an empty string throws FormatException and "99999999999" throws
                // OverflowException. Either way Main ends before any Application exists, so no
                // window appears. Negative numbers such as "-1" parse, and nothing here checks the
                // value against the seven tabs.
                shotTab = int.Parse(args[2]);
            }
            // Created before MainApp, so Application.Current already exists while the constructor
            // parses and wires the window. WPF allows one Application per AppDomain and needs the
            // STA thread that [STAThread] on Main provides.
            var app = new Application();
            // The MainApp constructor runs first; then Run makes its window the main window, shows
            // it and blocks this thread in the dispatcher loop. With the default shutdown mode Run
            // returns once the last window closes, and Main then ends. The int that Run returns is
            // not used.
            app.Run(new MainApp(shotPath, shotTab).Window);
        }

        // The window, read by XamlReader.Parse: no code-behind, the constructor wires every handler.
        const string Xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='DECKHAND' Width='1100' Height='720' Background='#F6F5F1'>
  <DockPanel Margin='10'>
    <WrapPanel DockPanel.Dock='Top' Margin='0,0,0,8'>
      <TextBlock x:Name='txtCounts' Foreground='#201E1A' VerticalAlignment='Center' Margin='0,0,16,0' />
      <Button x:Name='btnScan' Content='SCAN' Padding='10,4' Margin='0,0,6,0' />
      <Button x:Name='btnSearch' Content='CHECK FOR UPDATES' Padding='10,4' Margin='0,0,6,0' />
      <Button x:Name='btnInstall' Content='INSTALL SELECTED' Padding='10,4' Margin='0,0,6,0' />
      <Button x:Name='btnCheckAll' Content='ALL' Padding='10,4' Margin='0,0,6,0' />
      <Button x:Name='btnCheckNone' Content='NONE' Padding='10,4' Margin='0,0,6,0' />
      <CheckBox x:Name='chkRestore' Content='Create a restore point first' IsChecked='True' VerticalAlignment='Center' Margin='6,0,12,0' />
      <Button x:Name='btnBackup' Content='BACK UP DRIVERS' Padding='10,4' Margin='0,0,6,0' />
      <Button x:Name='btnVendors' Content='VENDOR PAGES' Padding='10,4' />
    </WrapPanel>
    <DockPanel DockPanel.Dock='Bottom' Margin='0,8,0,0'>
      <StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Margin='0,0,0,4'>
        <Ellipse x:Name='dotBusy' Width='10' Height='10' Fill='#2B8A3E' Margin='0,0,8,0' />
        <TextBlock x:Name='txtStatus' Text='Ready.' Foreground='#6E695F' />
      </StackPanel>
      <TextBox x:Name='txtLog' Height='130' IsReadOnly='True' AcceptsReturn='True' TextWrapping='Wrap'
               VerticalScrollBarVisibility='Auto' FontFamily='Consolas' />
    </DockPanel>
    <TabControl x:Name='tabs'>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr1' Text='INSTALLED' /></TabItem.Header>
        <DockPanel>
          <TextBox x:Name='txtFilter' DockPanel.Dock='Top' Margin='0,4,0,4' ToolTip='Filter by device, class or maker' />
          <ListView x:Name='lvDrivers'>
            <ListView.View>
              <GridView>
                <GridViewColumn Header='Device' Width='330' DisplayMemberBinding='{Binding Device}' />
                <GridViewColumn Header='Class' Width='120' DisplayMemberBinding='{Binding Cls}' />
                <GridViewColumn Header='Maker' Width='180' DisplayMemberBinding='{Binding Maker}' />
                <GridViewColumn Header='Version' Width='130' DisplayMemberBinding='{Binding Version}' />
                <GridViewColumn Header='Date' Width='90' DisplayMemberBinding='{Binding DateStr}' />
                <GridViewColumn Header='Age' Width='190'>
                  <GridViewColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding Age}' Foreground='{Binding AgeColor}' /></DataTemplate></GridViewColumn.CellTemplate>
                </GridViewColumn>
              </GridView>
            </ListView.View>
          </ListView>
        </DockPanel>
      </TabItem>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr2' Text='DRIVERS' /></TabItem.Header>
        <Grid>
          <ListView x:Name='lvUpdates'>
            <ListView.View>
              <GridView>
                <GridViewColumn Width='32'>
                  <GridViewColumn.CellTemplate><DataTemplate><CheckBox IsChecked='{Binding Checked}' /></DataTemplate></GridViewColumn.CellTemplate>
                </GridViewColumn>
                <GridViewColumn Header='Update' Width='520' DisplayMemberBinding='{Binding Title}' />
                <GridViewColumn Header='Maker' Width='180' DisplayMemberBinding='{Binding Maker}' />
                <GridViewColumn Header='Date' Width='90' DisplayMemberBinding='{Binding DateStr}' />
                <GridViewColumn Header='Size' Width='90' DisplayMemberBinding='{Binding Size}' />
              </GridView>
            </ListView.View>
          </ListView>
          <StackPanel x:Name='pnlNoUpdates' Visibility='Collapsed' HorizontalAlignment='Center' VerticalAlignment='Center'>
            <TextBlock Text='No driver updates were found.' FontSize='16' Foreground='#2B8A3E' />
          </StackPanel>
        </Grid>
      </TabItem>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr3' Text='APPS' /></TabItem.Header>
        <ListView x:Name='lvApps'>
          <ListView.View>
            <GridView>
              <GridViewColumn Width='32'>
                <GridViewColumn.CellTemplate><DataTemplate><CheckBox IsChecked='{Binding Checked}' /></DataTemplate></GridViewColumn.CellTemplate>
              </GridViewColumn>
              <GridViewColumn Header='App' Width='300' DisplayMemberBinding='{Binding Name}' />
              <GridViewColumn Header='Id' Width='260' DisplayMemberBinding='{Binding Id}' />
              <GridViewColumn Header='Current' Width='130' DisplayMemberBinding='{Binding Current}' />
              <GridViewColumn Header='Available' Width='130' DisplayMemberBinding='{Binding Available}' />
              <GridViewColumn Header='Source' Width='80' DisplayMemberBinding='{Binding Source}' />
            </GridView>
          </ListView.View>
        </ListView>
      </TabItem>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr4' Text='CLEANUP' /></TabItem.Header>
        <DockPanel>
          <StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Margin='0,4,0,4'>
            <Button x:Name='btnCleanCalc' Content='CALCULATE' Padding='10,4' Margin='0,0,6,0' />
            <Button x:Name='btnCleanRun' Content='CLEAN SELECTED' Padding='10,4' />
          </StackPanel>
          <ListView x:Name='lvClean'>
            <ListView.View>
              <GridView>
                <GridViewColumn Width='32'>
                  <GridViewColumn.CellTemplate><DataTemplate><CheckBox IsChecked='{Binding Checked}' /></DataTemplate></GridViewColumn.CellTemplate>
                </GridViewColumn>
                <GridViewColumn Header='Category' Width='240' DisplayMemberBinding='{Binding Name}' />
                <GridViewColumn Header='What it is' Width='500' DisplayMemberBinding='{Binding Desc}' />
                <GridViewColumn Header='Size' Width='100' DisplayMemberBinding='{Binding SizeStr}' />
                <GridViewColumn Header='Files' Width='90' DisplayMemberBinding='{Binding Count}' />
              </GridView>
            </ListView.View>
          </ListView>
        </DockPanel>
      </TabItem>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr5' Text='STARTUP' /></TabItem.Header>
        <DockPanel>
          <StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Margin='0,4,0,4'>
            <Button x:Name='btnStartRefresh' Content='REFRESH' Padding='10,4' Margin='0,0,6,0' />
            <Button x:Name='btnStartToggle' Content='DISABLE' Padding='10,4' Margin='0,0,6,0' />
            <Button x:Name='btnStartOpen' Content='OPEN FILE LOCATION' Padding='10,4' />
          </StackPanel>
          <ListView x:Name='lvStart'>
            <ListView.View>
              <GridView>
                <GridViewColumn Header='Name' Width='220' DisplayMemberBinding='{Binding Name}' />
                <GridViewColumn Header='State' Width='90'>
                  <GridViewColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding State}' Foreground='{Binding StateColor}' /></DataTemplate></GridViewColumn.CellTemplate>
                </GridViewColumn>
                <GridViewColumn Header='Source' Width='190' DisplayMemberBinding='{Binding Source}' />
                <GridViewColumn Header='Command' Width='540' DisplayMemberBinding='{Binding Command}' />
              </GridView>
            </ListView.View>
          </ListView>
        </DockPanel>
      </TabItem>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr6' Text='TOOLS' /></TabItem.Header>
        <DockPanel>
          <Button x:Name='btnToolRun' DockPanel.Dock='Bottom' Content='RUN SELECTED TOOL' Padding='10,4' Margin='0,4,0,0' HorizontalAlignment='Left' />
          <ListView x:Name='lvTools'>
            <ListView.View>
              <GridView>
                <GridViewColumn Header='Tool' Width='200' DisplayMemberBinding='{Binding Name}' />
                <GridViewColumn Header='What it does' Width='520' DisplayMemberBinding='{Binding Desc}' />
                <GridViewColumn Header='Runs' Width='320' DisplayMemberBinding='{Binding Cmd}' />
              </GridView>
            </ListView.View>
          </ListView>
        </DockPanel>
      </TabItem>
      <TabItem>
        <TabItem.Header><TextBlock x:Name='tabHdr7' Text='STARTER PACK' /></TabItem.Header>
        <DockPanel>
          <StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Margin='0,4,0,4'>
            <Button x:Name='btnPackRefresh' Content='REFRESH' Padding='10,4' Margin='0,0,6,0' />
            <Button x:Name='btnPackInstall' Content='INSTALL SELECTED' Padding='10,4' />
          </StackPanel>
          <ListView x:Name='lvPack'>
            <ListView.View>
              <GridView>
                <GridViewColumn Width='32'>
                  <GridViewColumn.CellTemplate><DataTemplate><CheckBox IsChecked='{Binding Checked}' /></DataTemplate></GridViewColumn.CellTemplate>
                </GridViewColumn>
                <GridViewColumn Header='Category' Width='120' DisplayMemberBinding='{Binding Cat}' />
                <GridViewColumn Header='App' Width='200' DisplayMemberBinding='{Binding Name}' />
                <GridViewColumn Header='What it is' Width='420' DisplayMemberBinding='{Binding Desc}' />
                <GridViewColumn Header='State' Width='100'>
                  <GridViewColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding State}' Foreground='{Binding StateColor}' /></DataTemplate></GridViewColumn.CellTemplate>
                </GridViewColumn>
              </GridView>
            </ListView.View>
          </ListView>
        </DockPanel>
      </TabItem>
    </TabControl>
  </DockPanel>
</Window>";
    }
}
