/*
 * A Windows Forms dialog reads display and graphics options from two INI files beside the
 * executable, lets the user edit them through drop-down lists, and writes them back through the
 * Win32 private-profile API. The constructor builds the controls, fills their lists and maps
 * stored keys to list indexes. Change handlers then keep the resolution list, the preset and the
 * detail text consistent. The shared updating flag silences the preset and option handlers while
 * code sets several lists at once. Saving backs up both files first and restores their old bytes
 * if any step throws, and Save & Play starts a launcher one folder up only after a successful
 * save.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal class GraphicsSettings : Form {
    /// <summary>
    /// Base directory with trailing backslashes removed; both INI paths and the backup folder are
    /// built from it, and the launcher is looked for one level above it.
    /// </summary>
    private static readonly string Client = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    private static readonly string DisplayIni = Path.Combine(Client, "melvetor-display.ini");
    private static readonly string GraphicsIni = Path.Combine(Client, "melvetor-graphics.ini");

    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern uint GetPrivateProfileString(string section,string key,string fallback,StringBuilder value,uint size,string file);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern bool WritePrivateProfileString(string section,string key,string value,string file);
    /// <summary>
    /// Values go into a fixed 256-character buffer, so longer values are truncated. A missing key
    /// or file yields the fallback, so callers always get a string.
    /// </summary>
    private static string Read(string section,string key,string fallback,string file){ var b=new StringBuilder(256); GetPrivateProfileString(section,key,fallback,b,256,file); return b.ToString(); }
    private static string Display(string key,string fallback){ return Read("Display",key,fallback,DisplayIni); }
    /// <summary>
    /// Maps a stored string to its position in a list of allowed values. For example, "150" in
    /// {"100","125","150","200"} gives 2, while "175" or an empty value gives the fallback.
    /// </summary>
    private static int Pick(string value,string[] values,int fallback){ int i=Array.IndexOf(values,value); return i<0?fallback:i; }

    private ComboBox monitor=new ComboBox(), mode=new ComboBox(), resolution=new ComboBox(), preset=new ComboBox(), scale=new ComboBox(), filter=new ComboBox(), color=new ComboBox();
    private Label detail=new Label(), status=new Label();
    private List<Screen> screens=new List<Screen>();
    /// <summary>
    /// Set while code changes several combo boxes together, so the preset and option handlers don't
    /// treat those changes as user edits.
    /// </summary>
    private bool updating;

    public GraphicsSettings(){
        AutoScaleMode=AutoScaleMode.None;
        Text="PSO: Blue Burst 2 — Graphics"; ClientSize=new Size(640,650); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",10); BackColor=Color.FromArgb(22,29,40); ForeColor=Color.WhiteSmoke;
        Controls.Add(new Label{Text="Make Ragol your own", Font=new Font("Segoe UI",19,FontStyle.Bold), Location=new Point(24,18), AutoSize=true});
        Controls.Add(new Label{Text="Graphics settings for this player’s installation", Location=new Point(26,58), AutoSize=true, ForeColor=Color.Silver});
        Field("Monitor",monitor,100); Field("Display mode",mode,144); Field("Resolution",resolution,188); Field("Quality preset",preset,244); Field("Render scale",scale,288); Field("Texture filtering",filter,332); Field("Color style",color,376);
        // Sorting on Primary in descending order puts the main display at index 0, which the
        // constructor and Defaults use as the default monitor. Monitor list indexes match this
        // list.
        screens.AddRange(Screen.AllScreens); screens.Sort(delegate(Screen a,Screen b){return b.Primary.CompareTo(a.Primary);});
        foreach(Screen s in screens) monitor.Items.Add((s.Primary?"Main display":"Display")+" — "+s.Bounds.Width+" × "+s.Bounds.Height+"  ("+s.DeviceName+")");
        mode.Items.AddRange(new object[]{"Borderless fullscreen","Windowed"});
        preset.Items.AddRange(new object[]{"Standard — original colors","Enhanced — natural colors","Warm — previous BB2 look","Custom"});
        scale.Items.AddRange(new object[]{"100% — native","125% — experimental","150% — experimental","200% — experimental, 4× pixels"});
        filter.Items.AddRange(new object[]{"Game default","4×","8×","16×"});
        color.Items.AddRange(new object[]{"Original","Natural — subtle, balanced","Warm — previous BB2 look"});
        // No handlers are attached yet, so these assignments fire nothing. Any stored Fullscreen
        // value other than "1" means windowed.
        mode.SelectedIndex=Display("Fullscreen","1")=="1"?0:1; monitor.SelectedIndex=0;
        // Index 0 stays selected unless a screen's device name matches the stored Monitor key.
        for(int i=0;i<screens.Count;i++) if(screens[i].DeviceName==Display("Monitor","")) monitor.SelectedIndex=i;
        scale.SelectedIndex=Pick(Display("RenderScalePercent","100"),new string[]{"100","125","150","200"},0);
        filter.SelectedIndex=Pick(Read("Graphics","Anisotropy","1",GraphicsIni),new string[]{"1","4","8","16"},0);
        // ColorGrade "0" means Original. Otherwise ColorStyle "2" maps to Natural (index 1), and
        // anything else, including the default "1", maps to Warm (index 2).
        color.SelectedIndex=Read("Graphics","ColorGrade","0",GraphicsIni)=="0"?0:(Read("Graphics","ColorStyle","1",GraphicsIni)=="2"?1:2);
        // A disabled graphics section overrides the stored filter and color with the original
        // look.
        if(Read("Graphics","Enabled","1",GraphicsIni)=="0"){ filter.SelectedIndex=0; color.SelectedIndex=0; }
        // Infers the preset from the loaded options. Any non-native scale is Custom, and default
        // filter with Original color is Standard. A 16× filter with Natural or Warm picks the
        // preset whose index equals the color index; every other mix is Custom. For example, 100%
        // scale, 16× filter and Warm color give preset 2.
        preset.SelectedIndex=scale.SelectedIndex!=0?3:(filter.SelectedIndex==0&&color.SelectedIndex==0?0:(filter.SelectedIndex==3&&color.SelectedIndex>0?color.SelectedIndex:3));
        detail.Location=new Point(26,427); detail.Size=new Size(588,84); detail.ForeColor=Color.LightSteelBlue; Controls.Add(detail);
        Controls.Add(new Label{Text="Changes apply the next time you launch the game.",Location=new Point(26,520),AutoSize=true});
        Button defaults=MakeButton("Defaults",26,146), save=MakeButton("Save",368,100), play=MakeButton("Save && Play",480,134);
        // ApplyPreset is called directly so the options reset even when the preset was already
        // Standard and no change event fires.
        defaults.Click+=delegate{ updating=true; mode.SelectedIndex=0; monitor.SelectedIndex=0; updating=false; UpdateResolutions(); preset.SelectedIndex=0; ApplyPreset(); status.Text="Standard defaults selected. Press Save to keep them."; };
        save.Click+=delegate{ Save(); };
        // The launcher is started only when Save reports success.
        play.Click+=delegate{ if(Save()) Launch(); };
        status.Location=new Point(26,605); status.Size=new Size(588,30); Controls.Add(status);
        monitor.SelectedIndexChanged+=delegate{ UpdateResolutions(); };
        mode.SelectedIndexChanged+=delegate{ UpdateResolutions(); };
        preset.SelectedIndexChanged+=delegate{ if(!updating) ApplyPreset(); };
        // A manual change to scale, filter or color marks the preset Custom; ApplyPreset's own
        // changes skip this because updating is set.
        foreach(ComboBox w in new ComboBox[]{scale,filter,color}) w.SelectedIndexChanged+=delegate{ if(!updating){preset.SelectedIndex=3; Describe();} };
        resolution.SelectedIndexChanged+=delegate{ Describe(); };
        // Fills the resolution list for the initial monitor and mode, which in turn fills the
        // detail text.
        UpdateResolutions();
    }
    private Button MakeButton(string text,int x,int width){ var b=new Button{Text=text,Location=new Point(x,556),Size=new Size(width,36),BackColor=Color.FromArgb(44,59,77),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; Controls.Add(b); return b; }
    private void Field(string title,ComboBox box,int y){ Controls.Add(new Label{Text=title,Location=new Point(26,y+5),Size=new Size(138,25)}); box.Location=new Point(166,y); box.Size=new Size(448,30); box.DropDownStyle=ComboBoxStyle.DropDownList; Controls.Add(box); }
    /// <summary>
    /// Custom leaves the options unchanged. Other presets reset scale to 100%, choose 16× filtering
    /// for Enhanced and Warm and the default filter for Standard, and reuse the preset index as the
    /// color index.
    /// </summary>
    private void ApplyPreset(){ if(preset.SelectedIndex==3) return; updating=true; scale.SelectedIndex=0; filter.SelectedIndex=preset.SelectedIndex==0?0:3; color.SelectedIndex=preset.SelectedIndex; updating=false; Describe(); }
    private void UpdateResolutions(){
        if(monitor.SelectedIndex<0) return;
        Screen selected=screens[monitor.SelectedIndex];
        // Only windowed mode lets the user choose; borderless fullscreen offers just the monitor's
        // full bounds.
        resolution.Items.Clear(); resolution.Enabled=mode.SelectedIndex==1;
        if(mode.SelectedIndex==0) resolution.Items.Add(selected.Bounds.Width+" × "+selected.Bounds.Height);
        else {
            int[,] common={{640,480},{800,600},{1024,768},{1280,720},{1280,800},{1366,768},{1600,900},{1920,1080},{1920,1200},{2560,1080},{2560,1440},{2560,1600},{3440,1440},{3840,1600},{3840,2160},{5120,1440},{5120,2160},{7680,2160},{7680,4320}};
            // A size is offered only if it fits the working area with 16 pixels of width and 48 of
            // height to spare. For example, a 1920×1040 working area allows 1600×900 but not
            // 1920×1080.
            for(int i=0;i<common.GetLength(0);i++) if(common[i,0]+16<=selected.WorkingArea.Width&&common[i,1]+48<=selected.WorkingArea.Height) resolution.Items.Add(common[i,0]+" × "+common[i,1]);
        }
        // The stored size is reselected if the list has it; otherwise the last listed size is
        // chosen.
        int index=resolution.Items.IndexOf(Display("Width","1920")+" × "+Display("Height","1080"));
        // An empty list leaves nothing selected, and Describe and Save then return early.
        if(resolution.Items.Count>0) resolution.SelectedIndex=index>=0?index:resolution.Items.Count-1;
        Describe();
    }
    /// <summary>
    /// Parses the "W × H" text back into numbers and caps the scale so the internal size stays
    /// within 8192×4320. For example, 3840×2160 at 200% stays at 7680×4320, while 5120×2160 at 200%
    /// is capped to 1.6, giving 8192×3456.
    /// </summary>
    private void Describe(){ if(resolution.SelectedItem==null||scale.SelectedIndex<0) return; string[] p=resolution.SelectedItem.ToString().Split('×'); int width=int.Parse(p[0]),height=int.Parse(p[1]); double s=new double[]{1,1.25,1.5,2}[scale.SelectedIndex]; s=Math.Min(s,Math.Min(8192.0/width,4320.0/height)); detail.Text="Internal rendering: "+Math.Round(width*s)+" × "+Math.Round(height*s)+".\nHigher render scales are experimental and use more GPU power.\nUse 100% if the game cannot start or runs poorly."; }
    private bool Save(){
        // Returns false without writing when no resolution or monitor is selected, which also
        // keeps Save & Play from launching.
        if(resolution.SelectedItem==null||monitor.SelectedIndex<0) return false;
        string[] p=resolution.SelectedItem.ToString().Split('×');
        string[,] values={{"Enabled","1"},{"Fullscreen",mode.SelectedIndex==0?"1":"0"},{"Monitor",screens[monitor.SelectedIndex].DeviceName},{"Width",p[0].Trim()},{"Height",p[1].Trim()},{"RenderScalePercent",new string[]{"100","125","150","200"}[scale.SelectedIndex]}};
        // Mirrors the load mapping: Warm stores ColorStyle "1" and every other choice stores "2".
        // Both sections always write Enabled=1.
        string[,] graphics={{"Enabled","1"},{"Anisotropy",new string[]{"1","4","8","16"}[filter.SelectedIndex]},{"ColorGrade",color.SelectedIndex==0?"0":"1"},{"ColorStyle",color.SelectedIndex==2?"1":"2"}};
        // The millisecond timestamp keeps backups from separate saves apart.
        string backupDir=Path.Combine(Client,"settings-backups"), stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var before=new Dictionary<string,byte[]>();
        try {
            Directory.CreateDirectory(backupDir);
            foreach(string item in new string[]{DisplayIni,GraphicsIni}){
                // Original bytes are kept in memory, with null for a missing file, so a failure
                // can restore or remove exactly what was there.
                before[item]=File.Exists(item)?File.ReadAllBytes(item):null;
                if(before[item]!=null) File.WriteAllBytes(Path.Combine(backupDir,stamp+"-"+Path.GetFileName(item)),before[item]);
            }
            Write("Display",values,DisplayIni); Write("Graphics",graphics,GraphicsIni);
            status.Text="Saved. Restart the game to apply.";
            return true;
        }
        catch(Exception ex) {
            foreach(var item in before) {
                // Rollback is best effort: a file that didn't exist before is deleted, others get
                // their old bytes back, and errors here are swallowed so the message still shows.
                try { if(item.Value==null){if(File.Exists(item.Key))File.Delete(item.Key);} else File.WriteAllBytes(item.Key,item.Value); }
                catch {}
            }
            MessageBox.Show("Could not save settings. Previous copies are in settings-backups.\n"+ex.Message); return false;
        }
    }
    /// <summary>
    /// Throws at the first key the API reports as unwritten, which sends Save into its rollback
    /// path.
    /// </summary>
    private static void Write(string section,string[,] values,string file){ for(int i=0;i<values.GetLength(0);i++) if(!WritePrivateProfileString(section,values[i,0],values[i,1],file)) throw new IOException("Could not write "+Path.GetFileName(file)); }
    /// <summary>
    /// Refuses to start while either listed process name is running. The launcher is started with
    /// --play in its own folder, and the dialog closes only after that call.
    /// </summary>
    private void Launch(){ if(Process.GetProcessesByName("Psobb").Length>0||Process.GetProcessesByName("Psobb-Melvetor").Length>0){ MessageBox.Show("Quit and close PSO normally, then choose Save & Play."); return; } string launcher=Path.GetFullPath(Path.Combine(Client,@"..\BB2.exe")); if(!File.Exists(launcher)){MessageBox.Show("Settings saved. Open PSO Blue Burst 2 to play.");return;} Process.Start(new ProcessStartInfo(launcher,"--play"){WorkingDirectory=Path.GetDirectoryName(launcher),UseShellExecute=false}); Close(); }
    /// <summary>
    /// DPI awareness is declared before any window exists, which fits the constructor's fixed pixel
    /// layout with AutoScaleMode set to None.
    /// </summary>
    [STAThread] private static void Main(){ SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new GraphicsSettings()); }
}
