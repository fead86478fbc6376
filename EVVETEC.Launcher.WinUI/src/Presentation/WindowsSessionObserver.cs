/*
 * Watches a window's messages through a comctl32 subclass. It calls a supplied action when one
 * message arrives with a nonzero wParam, and passes every message on to DefSubclassProc. The
 * install result is kept so Dispose removes the hook only if it was added.
 */
using System.Runtime.InteropServices;
namespace EVVETEC.Launcher.WinUI.Presentation;
internal sealed class WindowsSessionObserver:IDisposable
{
 readonly IntPtr _window;
 readonly Subclass _callback;
 readonly Action _confirmed;
 bool _installed;
 internal WindowsSessionObserver(IntPtr window,Action confirmed)
 {
  _window=window;
  _confirmed=confirmed;
  _callback=Message;
  // Id 41 must match the one Dispose passes; a failed install leaves _installed false and the
  // observer inert.
  _installed=SetWindowSubclass(window,_callback,new UIntPtr(41),UIntPtr.Zero);
 }
 nint Message(nint window,uint message,nuint wp,nint lp,nuint id,nuint data)
 {
  if(message==0x0016&&wp!=0)
   try{_confirmed();}catch{}
  return DefSubclassProc(window,message,wp,lp);
 }
 delegate nint Subclass(nint window,uint message,nuint wp,nint lp,nuint id,nuint data);
 [DllImport("comctl32.dll")]
 static extern bool SetWindowSubclass(
  nint window,
  Subclass callback,
  nuint id,
  nuint data);
 [DllImport("comctl32.dll")]
 static extern bool RemoveWindowSubclass(
  nint window,
  Subclass callback,
  nuint id);
 [DllImport("comctl32.dll")]
 static extern nint DefSubclassProc(
  nint window,
  uint message,
  nuint wp,
  nint lp);
 public void Dispose()
 {
  if(_installed)
   RemoveWindowSubclass(_window,_callback,new UIntPtr(41));
  _installed=false;
 }
}
