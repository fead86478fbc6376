/*
 * Puts an icon in the notification area for a given window and routes clicks on it to two
 * callbacks, open and exit. The constructor loads the icon from the asset folder and subclasses
 * the window so tray callback messages reach Messages. Show and Hide add and remove the icon, and
 * _shown makes repeated calls do nothing. Dispose hides the icon, removes the subclass and
 * destroys the icon handle. A constructor failure throws Win32Exception after releasing anything
 * already acquired.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EVVETEC.Launcher.WinUI.Presentation;
internal sealed class TrayController : IDisposable
{
 /// <summary>
 /// _callback keeps the delegate handed to native code reachable while the subclass is installed;
 /// Dispose ends with GC.KeepAlive on it.
 /// </summary>
 readonly IntPtr _window;readonly Subclass _callback;readonly Action _open,_exit;IntPtr _icon;bool _shown;
 delegate IntPtr Subclass(IntPtr hwnd,uint message,UIntPtr wp,IntPtr lp,UIntPtr id,UIntPtr data);
 /// <summary>
 /// Field order and fixed string sizes must match the native structure, since Data sets Size from
 /// Marshal.SizeOf of this layout.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct NotifyData{public uint Size;public IntPtr Window;public uint Id,Flags,Message;public IntPtr Icon;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]public string Tip;public uint State,StateMask;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)]public string Info;public uint Timeout;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)]public string InfoTitle;public uint InfoFlags;public Guid Item;public IntPtr BalloonIcon;}
 [StructLayout(LayoutKind.Sequential)]struct Point{public int X,Y;}
 [DllImport("shell32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool Shell_NotifyIconW(uint action,ref NotifyData data);
 [DllImport("comctl32.dll")]static extern bool SetWindowSubclass(IntPtr window,Subclass callback,UIntPtr id,UIntPtr data);
 [DllImport("comctl32.dll")]static extern bool RemoveWindowSubclass(IntPtr window,Subclass callback,UIntPtr id);
 [DllImport("comctl32.dll")]static extern IntPtr DefSubclassProc(IntPtr window,uint message,UIntPtr wp,IntPtr lp);
 [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr LoadImage(IntPtr instance,string name,uint type,int x,int y,uint flags);
 [DllImport("user32.dll")]static extern bool DestroyIcon(IntPtr icon);
 [DllImport("user32.dll")]static extern IntPtr CreatePopupMenu();
 [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern bool AppendMenu(IntPtr menu,uint flags,UIntPtr id,string text);
 [DllImport("user32.dll")]static extern uint TrackPopupMenu(IntPtr menu,uint flags,int x,int y,int reserved,IntPtr owner,IntPtr rect);
 [DllImport("user32.dll")]static extern bool DestroyMenu(IntPtr menu);
 [DllImport("user32.dll")]static extern bool GetCursorPos(out Point point);
 [DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr window);
 internal TrayController(IntPtr window,Action open,Action exit)
 {_window=window;_callback=Messages;_open=open;_exit=exit;
  _icon=LoadImage(0,Path.Combine(AppContext.BaseDirectory,"Assets","Branding","evvetec-original.ico"),0x00000001,32,32,0x00000010);
  if(_icon==0)throw new Win32Exception(Marshal.GetLastWin32Error());
  // Subclass id 2 identifies this hook, and Dispose must pass the same id and delegate to remove
  // it. If installation fails, the icon loaded just before is destroyed.
  if(!SetWindowSubclass(window,_callback,new UIntPtr(2),UIntPtr.Zero)){DestroyIcon(_icon);_icon=0;throw new Win32Exception(Marshal.GetLastWin32Error());}}
 /// <summary>
 /// On failure this throws with _shown still false, so a later Show retries.
 /// </summary>
 internal void Show(){if(_shown)return;var data=Data();if(!Shell_NotifyIconW(0,ref data))throw new Win32Exception(Marshal.GetLastWin32Error());_shown=true;}
 /// <summary>
 /// The shell's result is ignored, and _shown is cleared either way.
 /// </summary>
 internal void Hide(){if(!_shown)return;var data=Data();Shell_NotifyIconW(2,ref data);_shown=false;}
 /// <summary>
 /// Id 1 and the callback message value are rebuilt identically on each call, which ties Show, Hide
 /// and the filter in Messages together.
 /// </summary>
 NotifyData Data()=>new()
 {Size=(uint)Marshal.SizeOf<NotifyData>(),Window=_window,Id=1,Flags=0x7,Message=0x8091,Icon=_icon,Tip="EVVETEC Türkçe Yama Launcher",Info="",InfoTitle=""};
 IntPtr Messages(IntPtr window,uint message,UIntPtr wp,IntPtr lp,UIntPtr id,UIntPtr data)
 {
  // Only the tray callback message is answered here, with 0, and its click code arrives in lp;
  // every other message goes to DefSubclassProc.
  if(message==0x8091){
   if((uint)lp is 0x0203 or 0x0202)_open();
   if((uint)lp==0x0205)
   {
    // The cursor position is read first so the menu opens where the click happened.
    GetCursorPos(out var point);var menu=CreatePopupMenu();
    // The finally block destroys the menu even if _open or _exit throws.
    try
    {
     AppendMenu(menu,0,new UIntPtr(1),"EVVETEC'yi Aç");AppendMenu(menu,0,new UIntPtr(2),"\u00c7\u0131k\u0131\u015f");
     SetForegroundWindow(_window);
     // The result is compared with the item ids 1 and 2 given to AppendMenu, and any other value
     // does nothing.
     uint result=TrackPopupMenu(menu,0x0102,point.X,point.Y,0,_window,0);
     if(result==1)_open();if(result==2)_exit();
    }finally{DestroyMenu(menu);}
   }return 0;
  }return DefSubclassProc(window,message,wp,lp);
 }
 /// <summary>
 /// The icon is hidden while the subclass still exists. Zeroing _icon makes a second Dispose skip
 /// DestroyIcon, while Hide is already a no-op then.
 /// </summary>
 public void Dispose()
 {Hide();RemoveWindowSubclass(_window,_callback,new UIntPtr(2));if(_icon!=0)DestroyIcon(_icon);_icon=0;GC.KeepAlive(_callback);}
}
