// Stand-in for System.Security.Principal.WindowsIdentity, built only off Windows: Mono's Owner
// throws NotImplementedException. Owner is the SID of the Unix user the process runs as.
using Mono.Unix.Native;

namespace System.Security.Principal
{
    public class WindowsIdentity
    {
        public SecurityIdentifier Owner { get; }

        WindowsIdentity(uint uid)
        {
            Owner = new SecurityIdentifier("S-1-22-1-" + uid);
        }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity(Syscall.getuid());
        }
    }
}
