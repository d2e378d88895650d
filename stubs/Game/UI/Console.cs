// Stand-in for 7 Days to Die's console (SdtdConsole, ConsoleCmdAbstract) and SingletonMonoBehaviour (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

public partial class SingletonMonoBehaviour<T> : UnityEngine.MonoBehaviour where T : class
{
    private static T instance;

    // Made on first use.
    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = (T)Activator.CreateInstance(typeof(T), true);
            }
            return instance;
        }
        set { instance = value; }
    }
}

// Every line a command prints goes to Lines and to the standard output.
public partial class SdtdConsole : SingletonMonoBehaviour<SdtdConsole>
{
    public static readonly List<string> Lines = new List<string>();

    // The console's commands; the host registers every ConsoleCmdAbstract here.
    public readonly List<ConsoleCmdAbstract> Commands = new List<ConsoleCmdAbstract>();

    public void Output(string _line)
    {
        Lines.Add(_line);
        Console.Out.WriteLine(_line);
    }

    // Runs a command line: the first word is a command's name (case ignored), the other words its parameters.
    public void ExecuteSync(string _command, ClientInfo _cInfo)
    {
        List<string> words = new List<string>(_command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        if (words.Count == 0)
        {
            return;
        }
        string name = words[0];
        words.RemoveAt(0);
        foreach (ConsoleCmdAbstract cmd in Commands)
        {
            foreach (string cmdName in cmd.getCommands())
            {
                if (string.Equals(cmdName, name, StringComparison.OrdinalIgnoreCase))
                {
                    cmd.Execute(words, new CommandSenderInfo());
                    return;
                }
            }
        }
        Output("*** ERROR: unknown command '" + name + "'");
    }
}

// A remote client; a command run by the local console has none (null).
public partial class ClientInfo
{
}

public abstract partial class ConsoleCmdAbstract
{
    public abstract string[] getCommands();

    public abstract string getDescription();

    public virtual string getHelp() => null;

    public virtual bool IsExecuteOnClient => false;

    public virtual bool AllowedInMainMenu => false;

    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public partial class CommandSenderInfo
{
}
