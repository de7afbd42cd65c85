// Stand-in for the Signal Studio shell, a host program that is not here: it does only what the shell
// does for the plug-ins. It composes their MEF parts, selects an application, recalls and saves
// settings files and calls the methods that the shell's buttons call.
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SignalStudio.Host
{
    public class Shell
    {
        public Shell(string directory)
        {
            // The settings files are written through the temporary folder that Windows names in TEMP.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
            {
                Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            }

            var types = Directory.GetFiles(directory, "SignalStudio.*.dll")
                .SelectMany(LoadableTypes)
                .ToArray();

            // A type whose fields are of a type that fails to load fails in turn: filter until none fails.
            int count;
            do
            {
                count = types.Length;
                types = types.Where(Loads).ToArray();
            }
            while (types.Length != count);
            var container = new CompositionContainer(new TypeCatalog(types));
            this.Manager = container.GetExportedValue<ApplicationManager>();
            this.Log = new ConsoleLog();
            foreach (var app in this.Manager.Applications)
            {
                app.Log.Register(this.Log);
            }
        }

        public ApplicationManager Manager { get; private set; }

        public ApplicationBase Application { get; private set; }

        public LogBase Log { get; private set; }

        public void Select(string name)
        {
            this.Application = this.Manager.Applications.First(x => x.GetType().Name == name || x.GetType().Name == name + "Application");
            this.Application.Selected = true;
        }

        /// <summary>
        /// Runs the commands in order: --app NAME, --recall FILE, --save FILE, or an application method followed by its arguments.
        /// </summary>
        public void Run(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--app":
                        this.Select(args[++i]);
                        break;
                    case "--recall":
                        this.Manager.Recall(args[++i]);
                        this.Log.WriteLine("Recalled " + args[i]);
                        break;
                    case "--save":
                        this.Manager.Save(args[++i]);
                        this.Log.WriteLine("Saved " + args[i]);
                        break;
                    default:
                        var target = this.Application ?? this.Manager.SelectedApplication;
                        // The shell's buttons call methods, never property accessors.
                        var method = target.GetType().GetMethods().FirstOrDefault(x => x.Name == args[i] && !x.IsSpecialName);
                        if (method == null)
                        {
                            throw new InvalidOperationException(args[i] + " is not a method of " + target.GetType().Name + ".");
                        }

                        var count = method.GetParameters().Length;
                        var parameters = args.Skip(i + 1).Take(count).Cast<object>().ToArray();
                        var result = new Invocation(target).DoInvoke(args[i], parameters);
                        this.Log.WriteLine(args[i] + (result == null ? " done" : ": " + Format(result)));
                        i += count;
                        break;
                }
            }
        }

        private static string Format(object value)
        {
            var array = value as Array;
            if (array == null)
            {
                return Convert.ToString(value);
            }

            return array.GetType().GetElementType().IsPrimitive ? string.Join(", ", array.Cast<object>()) : array.Length + " values";
        }

        // Mono has no WPF: a type that derives from a WPF class, or has members of WPF types, cannot load, so only the types that load are composed.
        private static bool Loads(Type type)
        {
            try
            {
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                type.GetCustomAttributes(false);
                foreach (var member in type.GetFields(all).Cast<MemberInfo>().Concat(type.GetProperties(all)).Concat(type.GetMethods(all)).Concat(type.GetConstructors(all)))
                {
                    member.GetCustomAttributes(false);
                }

                // Mono fails on a field of a type that does not load only when the field's type is read.
                foreach (var field in type.GetFields(all))
                {
                    field.FieldType.GetFields(all);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Type[] LoadableTypes(string path)
        {
            try
            {
                return Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(x => x != null).ToArray();
            }
        }
    }
}
