namespace Box.JalvoRa.Installer.Example
{
    using Box.JalvoRa.Installer.CustomActions;
    using Microsoft.Deployment.WindowsInstaller;
    using System;
    using System.Reflection;

    /// <summary>
    /// Does msiexec's part for one custom action: a session on the engine (libmsi.so here), each
    /// NAME=value argument set as a session property, then the named action called.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine($"No custom action named '{(args.Length == 0 ? "" : args[0])}'. Usage: Example.exe ACTION [NAME=value ...]");
                return 1;
            }

            using (Session session = Session.FromHandle((IntPtr)1, true))
            {
                for (int i = 1; i < args.Length; i++)
                {
                    int equals = args[i].IndexOf('=');
                    session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                }

                ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
                Console.WriteLine($"ActionResult: {result}");
                Console.WriteLine($"ExecutionThrowedException: {CustomActions.ExecutionThrowedException}");
            }
            return 0;
        }
    }
}
