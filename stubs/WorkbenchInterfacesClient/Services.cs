// Stand-in for the services the Maptek Workbench hands to its plug-ins: message boxes (on the
// console), data monikers, the data browser and the default data actions. There is no Vulcan here,
// so a Vulcan script's default action only logs the script it would hand to Vulcan.
using System;
using System.IO;
using System.Threading.Tasks;
using Maptek.Libraries.DataManager;
using Maptek.Workbench.Client;

namespace Maptek.Libraries.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ImportInterfaceAttribute : Attribute
    {
        public ImportInterfaceAttribute(string name, int version)
        {
        }
    }
}

namespace Maptek.Libraries.DataManager
{
    public enum DataItemRetrievalOptions
    {
        Peek
    }

    public class Moniker
    {
        private readonly PathElement[] _elements;

        public Moniker(params PathElement[] elements)
        {
            _elements = elements;
        }

        public PathElement FirstPathElement => _elements[0];

        public class PathElement
        {
            public PathElement(string path)
            {
                Path = path;
            }

            public string Path { get; }
        }
    }
}

namespace Maptek.Workbench.DataBrowser
{
    public interface IDataBrowser
    {
        Moniker NormalizeMoniker(Moniker moniker, DataItemRetrievalOptions options);
    }

    public class DataBrowser : IDataBrowser
    {
        /// <summary>A file moniker's normal form is its full path.</summary>
        public Moniker NormalizeMoniker(Moniker moniker, DataItemRetrievalOptions options) =>
            new Moniker(new Moniker.PathElement(Path.GetFullPath(moniker.FirstPathElement.Path)));
    }
}

namespace Maptek.Workbench.DataAction
{
    public interface IDataActionManager
    {
        bool HasDefaultAction(Moniker moniker, bool interactive);
        bool ExecuteDefaultAction(Moniker moniker, bool interactive);
    }

    public class DataActionManager : IDataActionManager
    {
        private readonly Logger _log = new Logger();

        /// <summary>An existing Vulcan script (.lava or .clava) has a default action: running it in Vulcan.</summary>
        public bool HasDefaultAction(Moniker moniker, bool interactive)
        {
            string path = moniker.FirstPathElement.Path;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return File.Exists(path) && (extension == ".lava" || extension == ".clava");
        }

        public bool ExecuteDefaultAction(Moniker moniker, bool interactive)
        {
            _log.Info($"Default action: hand the Vulcan script {moniker.FirstPathElement.Path} to Vulcan (no Vulcan here).");
            return true;
        }
    }
}

namespace Maptek.Workbench.Message
{
    public enum MessageType
    {
        Information,
        Warning,
        Question
    }

    public enum ResponseType
    {
        YesNo,
        YesNoCancel
    }

    /// <summary>Ok stands for yes, Help for cancel.</summary>
    public enum ResponseValue
    {
        Ok,
        No,
        Help
    }

    public class MessageDialogData
    {
        public MessageDialogData(MessageType type, string title, string text)
        {
            Type = type;
            Title = title;
            Text = text;
        }

        public MessageType Type { get; }
        public string Title { get; }
        public string Text { get; }
    }

    /// <summary>A message whose text is the question asked.</summary>
    public class QuestionDialogData : MessageDialogData
    {
        public QuestionDialogData(MessageType type, string title, string question)
            : base(type, title, question)
        {
        }
    }

    public interface IMessageBoxHelper
    {
        void DisplayMessage(MessageDialogData data);
        Task DisplayMessageAsync(MessageDialogData data);
        ResponseValue DisplayQuestion(ResponseType type, QuestionDialogData data);
    }

    /// <summary>Prints messages; reads a question's answer from standard input.</summary>
    public class ConsoleMessageBoxHelper : IMessageBoxHelper
    {
        public void DisplayMessage(MessageDialogData data) =>
            Console.WriteLine($"[{data.Type}] {data.Title}: {data.Text}");

        public Task DisplayMessageAsync(MessageDialogData data)
        {
            DisplayMessage(data);
            return Task.CompletedTask;
        }

        /// <summary>"yes" gives Ok, "cancel" (where offered) gives Help, anything else No.</summary>
        public ResponseValue DisplayQuestion(ResponseType type, QuestionDialogData data)
        {
            DisplayMessage(data);
            Console.Write(type == ResponseType.YesNoCancel ? "yes/no/cancel? " : "yes/no? ");
            string answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            if (answer == "yes")
                return ResponseValue.Ok;
            if (answer == "cancel" && type == ResponseType.YesNoCancel)
                return ResponseValue.Help;
            return ResponseValue.No;
        }
    }
}
