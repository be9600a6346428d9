using Microsoft.VisualBasic.ApplicationServices;

namespace SSHMATE.My {
    /// <summary>
    /// Stands in for what Visual Basic's compiler makes for a VB program: My.Application, whose
    /// CommandLineArgs are the arguments without the program's name.
    /// </summary>
    static class MyProject {
        internal static readonly ConsoleApplicationBase Application = new ConsoleApplicationBase();
    }
}
