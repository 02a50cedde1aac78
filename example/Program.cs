// Does the Workbench host's part for WelriTec, and no more: creates the plug-in, hands it the
// stand-in services, loads it, prints its name, description and menu, then runs the command named
// by the first argument, with an optional project folder as the second.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Maptek.Libraries.DataManager;
using Maptek.Workbench.DataAction;
using Maptek.Workbench.DataBrowser;
using Maptek.Workbench.Message;
using Pribevel.PribevelPlugin;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        WelriTec plugin = Load(args.Length > 1 ? args[1] : null);
        Console.WriteLine(Resource(plugin.Attributes["Maptek.Workbench.PluginName"]));
        Console.WriteLine(Resource(plugin.Attributes["Maptek.Workbench.PluginDescription"]));
        plugin.MenuManager.Items.ForEach(Console.WriteLine);
        if (args.Length == 0)
            return;

        // The command and the tasks it starts run in turn on this (STA) thread before the host exits.
        var scheduler = new MainThreadScheduler();
        Task command = Task.Factory.StartNew(() => plugin.CommandManager.ExecuteCommand(args[0]), CancellationToken.None, TaskCreationOptions.None, scheduler);
        scheduler.Run();
        command.GetAwaiter().GetResult();
    }

    private class MainThreadScheduler : TaskScheduler
    {
        private readonly ConcurrentQueue<Task> _tasks = new ConcurrentQueue<Task>();

        public void Run()
        {
            while (_tasks.TryDequeue(out Task task))
                TryExecuteTask(task);
        }

        protected override void QueueTask(Task task) => _tasks.Enqueue(task);

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks;
    }

    public static WelriTec Load(string projectFolder)
    {
        var plugin = new WelriTec
        {
            MessageBoxHelper = new ConsoleMessageBoxHelper(),
            DataActionManager = new DataActionManager(),
            DataBrowser = new DataBrowser()
        };
        if (projectFolder != null)
            plugin.ProjectManager.CurrentProjectDirectory = new Moniker(new Moniker.PathElement(projectFolder));
        if (!plugin.InitializeAttributes() || !plugin.Initialize())
            throw new InvalidOperationException("WelriTec did not load.");
        plugin.NotifyAfterInitialization();
        return plugin;
    }

    /// <summary>Reads a resource string named "Assembly:ResourceFile:Key".</summary>
    private static string Resource(string reference)
    {
        string[] parts = reference.Split(':');
        Assembly assembly = Assembly.Load(parts[0]);
        string file = assembly.GetManifestResourceNames().First(name => name.EndsWith("." + parts[1] + ".resources"));
        return new ResourceManager(file.Substring(0, file.Length - ".resources".Length), assembly).GetString(parts[2]);
    }
}
