// Does Visual Studio's part for AlviDor: creates the package, sites it with a service provider that
// serves the automation object (SDTE) and the selection monitor, and runs one of its commands as a
// menu click does. The selection is the paths given; the automation objects answer only the
// members that the package calls.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace ValsaZo.AlviDor
{
    public sealed class Host : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private readonly AlviDorPackage _package = new AlviDorPackage();

        /// <summary>
        /// The selected paths: folders or files, or the project file for the project command.
        /// </summary>
        public string[] Selection = new string[0];

        public Host()
        {
            ((IVsPackage)_package).SetSite(this);
        }

        [STAThread]
        static int Main(string[] args)
        {
            var command = args.Length > 0 ? typeof(PkgCmdIDList).GetField(args[0]) : null;
            if (command == null) {
                Console.WriteLine("AlviDorHost COMMAND [PATH...], where COMMAND is one of: "
                    + string.Join(", ", typeof(PkgCmdIDList).GetFields().Select(field => field.Name)));
                return 1;
            }
            var host = new Host { Selection = args.Skip(1).ToArray() };
            return host.Run((uint)command.GetValue(null));
        }

        /// <summary>
        /// Runs a command of the package's command set, as clicking its menu item does.
        /// </summary>
        public int Run(uint commandId)
        {
            Guid commandSet = GuidList.TORTALIXGrepCmdSet;
            return ((IOleCommandTarget)_package).Exec(ref commandSet, commandId, 0, IntPtr.Zero, IntPtr.Zero);
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object service = null;
            if (guidService == typeof(SDTE).GUID)
                service = Answering<DTE2>("get_SelectedItems", dteArgs => Answering<SelectedItems>("Item", index =>
                    Answering<SelectedItem>("get_ProjectItem", itemArgs => Answering<ProjectItem>("get_FileNames", fileArgs =>
                        Selection[Convert.ToInt32(index[0]) - 1]))));
            else if (guidService == typeof(SVsShellMonitorSelection).GUID)
                service = Answering<IVsMonitorSelection>("GetCurrentSelection", selection => {
                    // The hierarchy comes back as a COM pointer, as Visual Studio hands it over; none
                    // when nothing is selected.
                    selection[0] = Selection.Length == 0 ? IntPtr.Zero : Marshal.GetIUnknownForObject(Answering<IVsHierarchy>("GetProperty", property => {
                        property[2] = Answering<Project>("get_FullName", projectArgs => Selection[0]);
                        return 0;
                    }));
                    selection[1] = 0xFFFFFFFEu;     // VSITEMID_ROOT: the project node itself
                    selection[3] = IntPtr.Zero;
                    return 0;
                });
            ppvObject = service == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(service);
            return service == null ? E_NOINTERFACE : 0;
        }

        /// <summary>
        /// An object of interface T that answers its one member through answer, which gets the
        /// call's arguments and may set its out parameters in them.
        /// </summary>
        private static T Answering<T>(string member, Func<object[], object> answer)
        {
            return (T)new AnsweringProxy(typeof(T), member, answer).GetTransparentProxy();
        }

        private sealed class AnsweringProxy : RealProxy
        {
            private readonly string _member;
            private readonly Func<object[], object> _answer;

            public AnsweringProxy(Type type, string member, Func<object[], object> answer) : base(type)
            {
                _member = member;
                _answer = answer;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName != _member)
                    return new ReturnMessage(new NotSupportedException(call.MethodName), call);
                object[] args = call.Args;
                return new ReturnMessage(_answer(args), args, args.Length, call.LogicalCallContext, call);
            }
        }
    }
}
