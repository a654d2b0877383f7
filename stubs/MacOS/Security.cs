// 代替macOS: Security の Authorization。root で動くときだけ特権実行を許可する。
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Foundation;

namespace Security
{
    [Flags]
    public enum AuthorizationFlags { Defaults = 0 }

    public enum AuthorizationStatus
    {
        Success = 0,
        Denied = -60005,
    }

    public class Authorization : NSObject
    {
        [DllImport("libc")]
        static extern uint geteuid();

        public static Authorization Create(AuthorizationFlags flags) => new Authorization();

        /// <summary>プログラムを引数付きで起動して終了を待つ</summary>
        public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
        {
            if (geteuid() != 0) return (int)AuthorizationStatus.Denied;
            var psi = new ProcessStartInfo(pathToTool) { UseShellExecute = false };
            foreach (string a in args) psi.ArgumentList.Add(a);
            Process.Start(psi).WaitForExit();
            return (int)AuthorizationStatus.Success;
        }
    }
}
