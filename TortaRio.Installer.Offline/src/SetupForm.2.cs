using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TortaRio.Installer.Offline;
public class SetupForm : Form
{
    private const string AppName="TortaRio",AppVer="0.7.3",Org="Example Labs",RegUn=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TortaRio",RegRun=@"Software\Microsoft\Windows\CurrentVersion\Run";
    // Kept in the install folder: every payload entry extracted there, so uninstall removes those alone.
    private const string FileList="install.lst";
    private static readonly string DefPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"TortaRio");
    private TextBox _pathBox;private Label _status,_existLbl;private Panel _existPnl,_progPnl;private ProgressBar _prog;
    private CheckBox _chkDesk,_chkAuto,_chkReg;private Button _btnInst,_btnCanc,_btnBrowse,_btnDel;
    private string? _exPath,_exVer;private Point _ds;private bool _dg;
    public SetupForm(){Text="TortaRio Setup";Size=new Size(520,470);StartPosition=FormStartPosition.CenterScreen;
        try{var i=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);if(i!=null)Icon=i;}catch{}
        FormBorderStyle=FormBorderStyle.None;DoubleBuffered=true;BackColor=Color.FromArgb(248,249,255);Build();Detect();}
    [DllImport("gdi32.dll")]private static extern IntPtr CreateRoundRectRgn(int a,int b,int c,int d,int e,int f);
    [DllImport("user32.dll")]private static extern int SetWindowRgn(IntPtr h,IntPtr r,bool re);
    protected override void OnShown(EventArgs e){base.OnShown(e);SetWindowRgn(Handle,CreateRoundRectRgn(0,0,Width,Height,20,20),true);}
    protected override void OnMouseDown(MouseEventArgs e){if(e.Button==MouseButtons.Left&&e.Y<82){_dg=true;_ds=e.Location;}}
    protected override void OnMouseMove(MouseEventArgs e){if(_dg){var s=PointToScreen(e.Location);Location=new Point(s.X-_ds.X,s.Y-_ds.Y);}}
    protected override void OnMouseUp(MouseEventArgs e)=>_dg=false;
    protected override void OnMouseClick(MouseEventArgs e){if(_btnCanc.Enabled&&e.X>Width-40&&e.Y<30)Close();}
    protected override void OnPaint(PaintEventArgs e)
    {var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        var hb=new Rectangle(0,0,Width,82);using(var b=new LinearGradientBrush(hb,Color.FromArgb(46,58,140),Color.FromArgb(75,94,252),0f)){g.FillRectangle(b,hb);}
        g.SmoothingMode=SmoothingMode.AntiAlias;g.TranslateTransform(40,30);g.RotateTransform(45);
        FillRoundRect(g,new SolidBrush(Color.FromArgb(68,136,255)),0,0,9,9,2.5f);FillRoundRect(g,new SolidBrush(Color.FromArgb(68,221,102)),11,0,9,9,2.5f);FillRoundRect(g,new SolidBrush(Color.FromArgb(68,221,102)),0,11,9,9,2.5f);FillRoundRect(g,new SolidBrush(Color.FromArgb(255,68,102)),11,11,9,9,2.5f);
        g.ResetTransform();g.SmoothingMode=SmoothingMode.Default;
        using(var f=new Font("Segoe UI",18,FontStyle.Bold))g.DrawString(AppName,f,Brushes.White,60,16);
        using(var f=new Font("Segoe UI",9))g.DrawString("Example Labs  \u00b7  v"+AppVer,f,new SolidBrush(Color.FromArgb(170,187,255)),60,50);
        using(var f=new Font("Segoe UI",14))g.DrawString("\u00d7",f,new SolidBrush(Color.FromArgb(140,170,204,255)),Width-30,4);
        using(var p=new Pen(Color.FromArgb(220,220,240)))g.DrawLine(p,0,Height-56,Width,Height-56);}
    private void Build()
    {int y=94;
        _existPnl=new Panel{Left=20,Top=y,Width=Width-40,Height=30,BackColor=Color.FromArgb(255,248,225),Visible=false};
        _existLbl=new Label{Dock=DockStyle.Fill,ForeColor=Color.FromArgb(146,64,14),Font=new Font("Segoe UI",9),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(8,0,0,0)};
        _existPnl.Controls.Add(_existLbl);Controls.Add(_existPnl);y+=38;
        Controls.Add(new Label{Text="\uc124\uce58 \uacbd\ub85c",Left=24,Top=y,AutoSize=true,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),ForeColor=Color.FromArgb(51,51,102)});y+=22;
        _pathBox=new TextBox{Left=24,Top=y,Width=Width-110,Height=26,Font=new Font("Consolas",10),Text=DefPath,BorderStyle=BorderStyle.FixedSingle};Controls.Add(_pathBox);
        _btnBrowse=Btn("\ubcc0\uacbd",Color.FromArgb(238,240,255),Color.FromArgb(75,94,252),Width-80,y-1,56,28);
        _btnBrowse.Click+=(s,ev)=>{using var d=new FolderBrowserDialog{SelectedPath=_pathBox.Text};if(d.ShowDialog()==DialogResult.OK)_pathBox.Text=d.SelectedPath;};
        Controls.Add(_btnBrowse);y+=34;
        Controls.Add(new Label{Text="\ubcf8\uccb4 + .NET Runtime \ubaa8\ub450 \ub0b4\uc7a5 (\uc778\ud130\ub137 \ubd88\ud544\uc694)",Left=24,Top=y,AutoSize=true,Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(153,153,187)});y+=24;
        _chkDesk=Chk("\ubc14\ud0d5\ud654\uba74 \ubc14\ub85c\uac00\uae30 \uc0dd\uc131",true,24,y);y+=24;_chkAuto=Chk("Windows \uc2dc\uc791 \uc2dc \uc790\ub3d9 \uc2e4\ud589",true,24,y);y+=24;_chkReg=Chk("\ud504\ub85c\uadf8\ub7a8 \ucd94\uac00/\uc81c\uac70\uc5d0 \ub4f1\ub85d",true,24,y);y+=36;
        _progPnl=new Panel{Left=20,Top=y,Width=Width-40,Height=42,Visible=false};
        _status=new Label{Dock=DockStyle.Top,Height=20,Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(75,94,252)};
        _prog=new ProgressBar{Dock=DockStyle.Bottom,Height=10,Style=ProgressBarStyle.Continuous};_progPnl.Controls.Add(_prog);_progPnl.Controls.Add(_status);Controls.Add(_progPnl);
        int by=Height-44;Controls.Add(new Label{Text="v"+AppVer,Left=24,Top=by+4,AutoSize=true,Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(187,187,204)});
        _btnDel=Btn("\uc81c\uac70",Color.FromArgb(254,226,226),Color.FromArgb(220,38,38),Width-270,by,60,32);_btnDel.Visible=false;
        _btnDel.Click+=async(s,ev)=>await Uninstall();Controls.Add(_btnDel);
        _btnCanc=Btn("\ucde8\uc18c",Color.FromArgb(240,240,248),Color.FromArgb(102,102,136),Width-200,by,68,32);
        _btnCanc.Click+=(s,ev)=>Close();Controls.Add(_btnCanc);
        _btnInst=Btn("\uc124\uce58",Color.FromArgb(75,94,252),Color.White,Width-122,by,100,32);
        _btnInst.Click+=async(s,ev)=>await Install();Controls.Add(_btnInst);}
    private CheckBox Chk(string t,bool c,int x,int y){var ch=new CheckBox{Text=t,Checked=c,Left=x,Top=y,AutoSize=true,Font=new Font("Segoe UI",9.5f),ForeColor=Color.FromArgb(85,85,119)};Controls.Add(ch);return ch;}
    private Button Btn(string t,Color bg,Color fg,int x,int y,int w,int h)=>new Button{Text=t,Left=x,Top=y,Width=w,Height=h,FlatStyle=FlatStyle.Flat,BackColor=bg,ForeColor=fg,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Cursor=Cursors.Hand,FlatAppearance={BorderSize=0}};

    private void Detect()
    {try{using var k=Registry.CurrentUser.OpenSubKey(RegUn);_exPath=k?.GetValue("InstallLocation") as string;_exVer=k?.GetValue("DisplayVersion") as string;}catch{}
        if(!string.IsNullOrEmpty(_exPath)&&Directory.Exists(_exPath)){_pathBox.Text=_exPath;_existPnl.Visible=true;_existLbl.Text="  \u26a0  \uae30\uc874: v"+_exVer+" \u2014 "+_exPath;_btnInst.Text="\uc5c5\uadf8\ub808\uc774\ub4dc";_btnDel.Visible=true;}}

    private async Task Install()
    {var path=_pathBox.Text.Trim();if(string.IsNullOrEmpty(path)){CustomMessageBox.Show("\uc124\uce58 \uacbd\ub85c\ub97c \uc785\ub825\ud558\uc138\uc694.");return;}
        Busy(true);
        try{St("",5);Kill();await Task.Delay(500);MigrateFromAxCommander();St("",20);
            Directory.CreateDirectory(path);ExtractZip(path);
            await Task.Delay(300);
            if(_chkDesk.Checked){St("",60);Lnk(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),"TortaRio.lnk"),Path.Combine(path,"TortaRio.exe"));}
            St("",70);var sm=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs",AppName);Directory.CreateDirectory(sm);
            Lnk(Path.Combine(sm,"TortaRio.lnk"),Path.Combine(path,"TortaRio.exe"));
            if(_chkAuto.Checked){St("",80);using var k=Registry.CurrentUser.OpenSubKey(RegRun,true);k?.SetValue("TortaRio","\""+Path.Combine(path,"TortaRio.exe")+"\"");}
            St("",85);
            try{string cur=Assembly.GetExecutingAssembly().Location;string setup=Path.Combine(path,"TortaRio_Setup.exe");if(!string.Equals(cur,setup,StringComparison.OrdinalIgnoreCase))File.Copy(cur,setup,true);}catch{}
            if(_chkReg.Checked){St("",90);RegAdd(path);}
            St("",100);await Task.Delay(400);
            if(CustomMessageBox.Show("TortaRio \uc124\uce58 \uc644\ub8cc!\n\n"+Path.Combine(path,"TortaRio.exe")+"\n\n\uc2e4\ud589\ud558\uc2dc\uaca0\uc2b5\ub2c8\uae4c?",AppName,MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)
                Process.Start(new ProcessStartInfo(Path.Combine(path,"TortaRio.exe")){UseShellExecute=true});
            Close();}
        catch(UnauthorizedAccessException){CustomMessageBox.Show("\uad00\ub9ac\uc790 \uad8c\ud55c\uc774 \ud544\uc694\ud569\ub2c8\ub2e4.\n\ub2e4\ub978 \uacbd\ub85c\ub97c \uc120\ud0dd\ud558\uac70\ub098 \uad00\ub9ac\uc790\ub85c \uc2e4\ud589\ud558\uc138\uc694.");Busy(false);}
        catch(Exception ex){CustomMessageBox.Show("\uc124\uce58 \uc2e4\ud328:\n"+ex.Message);Busy(false);}}

    private async Task Uninstall()
    {if(string.IsNullOrEmpty(_exPath))return;
        if(CustomMessageBox.Show("\uc81c\uac70\ud558\uc2dc\uaca0\uc2b5\ub2c8\uae4c?\n\n"+_exPath+"\n\n\uc124\uc815(%APPDATA%)\uc740 \uc720\uc9c0\ub429\ub2c8\ub2e4.","TortaRio \uc81c\uac70",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        Busy(true);
        try{St("",10);Kill();await Task.Delay(500);
            // An install made before the list was kept has no record of its files: its whole folder goes, as before.
            St("",30);var list=Path.Combine(_exPath,FileList);if(Directory.Exists(_exPath)&&!File.Exists(list)){try{Directory.Delete(_exPath,true);}catch{foreach(var f in Directory.GetFiles(_exPath))try{File.Delete(f);}catch{}}}
            else if(Directory.Exists(_exPath)){foreach(var n in File.ReadAllLines(list)){var f=Path.Combine(_exPath,n);Del(f);
                    for(var d=Path.GetDirectoryName(f);d!=null&&d.Length>_exPath.Length;d=Path.GetDirectoryName(d))try{Directory.Delete(d);}catch{}}
                Del(Path.Combine(_exPath,"TortaRio_Setup.exe"));Del(list);try{Directory.Delete(_exPath);}catch{}}
            St("",55);Del(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),"TortaRio.lnk"));Del(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),"AX Commander.lnk"));
            string sm=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs",AppName);
            try{string ocm=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs","AX Commander");if(Directory.Exists(ocm))Directory.Delete(ocm,true);}catch{}
            try{if(Directory.Exists(sm))Directory.Delete(sm,true);}catch{}
            St("",75);try{using var k=Registry.CurrentUser.OpenSubKey(RegRun,true);k?.DeleteValue("TortaRio",false);}catch{}
            try{Registry.CurrentUser.DeleteSubKey(RegUn,false);}catch{}
            St("",100);await Task.Delay(400);
            CustomMessageBox.Show("\uc81c\uac70 \uc644\ub8cc.\n\uc124\uc815: %APPDATA%\\TortaRio",AppName);Close();}
        catch(Exception ex){CustomMessageBox.Show("\uc81c\uac70 \uc2e4\ud328:"+ex.Message);Busy(false);}}

    private void Busy(bool b){_btnInst.Enabled=!b;_btnCanc.Enabled=!b;_btnDel.Enabled=!b;_progPnl.Visible=b;}
    private void St(string t,int p){_status.Text=t;_prog.Value=Math.Min(p,100);Application.DoEvents();}
    private static void Kill(){foreach(var p in Process.GetProcessesByName("TortaRio"))try{p.Kill();p.WaitForExit(3000);}catch{}
        foreach(var p in Process.GetProcessesByName("AxCommander"))try{p.Kill();p.WaitForExit(3000);}catch{}}
    private static void Del(string f){try{if(File.Exists(f))File.Delete(f);}catch{}}

    /// <summary>이전 버전(AX Commander) → TortaRio 데이터 마이그레이션.
    /// 이전 버전의 바탕화면/시작 메뉴 바로가기, 레지스트리 항목, 설정 폴더를 정리.</summary>
    private void MigrateFromAxCommander()
    {try{
            // 이전 버전 레지스트리 확인
            using(var oldReg=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AxCommander",false))
            {
                if(oldReg==null)return; // 이전 버전 없음 → 정상 설치
                St("",8);
                // 이전 버전 설치 폴더 확인 후 정리
                string? oldPath=oldReg.GetValue("InstallLocation") as string;
                if(!string.IsNullOrEmpty(oldPath)&&Directory.Exists(oldPath))
                {
                    try{Directory.Delete(oldPath,true);}catch{}
                }
                // 이전 버전 바탕화면 바로가기 삭제
                Del(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),"AX Commander.lnk"));
                // 이전 시작 메뉴 항목 삭제
                string oldSm=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs","AX Commander");
                try{if(Directory.Exists(oldSm))Directory.Delete(oldSm,true);}catch{}
                // 이전 자동 실행 레지스트리 삭제
                try{using(var k=Registry.CurrentUser.OpenSubKey(RegRun,true)){k?.DeleteValue("AxCommander",false);}}catch{}
                // 이전 Uninstall 레지스트리 삭제
                try{Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AxCommander",false);}catch{}
                // 이전 설정 폴더(AxCommander) → 새 폴더(TortaRio)로 이관
                string appData=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string oldCfgDir=Path.Combine(appData,"AxCommander");
                string newCfgDir=Path.Combine(appData,"TortaRio");
                if(Directory.Exists(oldCfgDir)&&!Directory.Exists(newCfgDir))
                {
                    St("",12);
                    try{Directory.Move(oldCfgDir,newCfgDir);}catch{} // 폴더 이름 변경
                }
                St("",15);
            }
         }catch{} // 마이그레이션 실패해도 설치는 계속
    }

    private void ExtractZip(string dest){var asm=Assembly.GetExecutingAssembly();var resources=asm.GetManifestResourceNames();
        string? zipRes=null;foreach(var r in resources)if(r.IndexOf("payload.zip",StringComparison.OrdinalIgnoreCase)>=0){zipRes=r;break;}
        if(zipRes==null)throw new FileNotFoundException("payload.zip not found in embedded resources.");
        using var rs=asm.GetManifestResourceStream(zipRes);using var zip=new ZipArchive(rs!,ZipArchiveMode.Read);
        int total=0;foreach(var _ in zip.Entries)total++;int cur=0;
        foreach(var entry in zip.Entries){var path=Path.Combine(dest,entry.FullName);File.AppendAllText(Path.Combine(dest,FileList),entry.FullName+Environment.NewLine);if(string.IsNullOrEmpty(entry.Name)){Directory.CreateDirectory(path);continue;}
            var dir=Path.GetDirectoryName(path);if(dir!=null)Directory.CreateDirectory(dir);entry.ExtractToFile(path,true);cur++;
            int pct=20+cur*35/Math.Max(total,1);St("\ud30c\uc77c \uc124\uce58... ("+cur+"/"+total+")",pct);}}
    private static void FillRoundRect(Graphics g,Brush brush,float x,float y,float w,float h,float r)
    {using var p=new GraphicsPath();p.AddArc(x,y,r*2,r*2,180,90);p.AddArc(x+w-r*2,y,r*2,r*2,270,90);p.AddArc(x+w-r*2,y+h-r*2,r*2,r*2,0,90);p.AddArc(x,y+h-r*2,r*2,r*2,90,90);p.CloseFigure();g.FillPath(brush,p);}
    private static void Lnk(string lnk,string target)
    {var ico=Path.Combine(Path.GetDirectoryName(target)??"","Assets","icon.ico");
     string iconPart=File.Exists(ico)?"$s.IconLocation='"+ico.Replace("'","''")+"';":"";
     string cmd="$ws=New-Object -ComObject WScript.Shell;$s=$ws.CreateShortcut('"+lnk.Replace("'","''")+"');$s.TargetPath='"+target.Replace("'","''")+"';$s.WorkingDirectory='"+Path.GetDirectoryName(target)!.Replace("'","''")+"';"+iconPart+"$s.Save()";
     Process.Start(new ProcessStartInfo("powershell","-NoProfile -Command \""+cmd+"\""){CreateNoWindow=true,UseShellExecute=false})?.WaitForExit(5000);}
    private static void RegAdd(string dir)
    {try{using var k=Registry.CurrentUser.CreateSubKey(RegUn);
        k.SetValue("DisplayName",AppName);k.SetValue("DisplayVersion",AppVer);k.SetValue("Publisher",Org);
        k.SetValue("InstallLocation",dir);k.SetValue("DisplayIcon",Path.Combine(dir,"TortaRio.exe")+",0");
        k.SetValue("UninstallString","\""+Path.Combine(dir,"TortaRio_Setup.exe")+"\"");
        k.SetValue("InstallDate",DateTime.Now.ToString("yyyyMMdd"));
        k.SetValue("NoModify",1,RegistryValueKind.DWord);k.SetValue("NoRepair",1,RegistryValueKind.DWord);
        k.SetValue("EstimatedSize",72000,RegistryValueKind.DWord);}catch{}}
}
