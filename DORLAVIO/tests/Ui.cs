using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DORLAVIO.Tests
{
    /// <summary>
    /// Drives WinForms as a user would: answers the next dialog that opens, clicks buttons by text.
    /// </summary>
    static class Ui
    {
        public static T Get<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null)
                    return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        /// <summary>
        /// Runs answer on the next form that shows, once, from the message loop.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(Action<Form> answer)
        {
            Form[] before = Application.OpenForms.Cast<Form>().ToArray();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            DateTime end = DateTime.Now.AddSeconds(10);
            timer.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !before.Contains(x) && x.Visible && x.Modal);
                if (DateTime.Now > end)
                    timer.Dispose();
                else if (f != null)
                {
                    timer.Dispose();
                    answer(f);
                }
            };
            timer.Start();
            return timer;
        }

        public static void Click(Control parent, string text)
        {
            Control c = Find<Control>(parent, x => x.Text == text && x is IButtonControl);
            ((IButtonControl)c).PerformClick();
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T t = c as T;
                if (t != null && match(t))
                    return t;
                T found = Find(c, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Answers the next file dialog with these paths and its Open or Save button. Mono's dialog
        /// makes thumbnails of the folder's images on a thread that waits for the UI thread, so
        /// closing it before they are made can deadlock; a short wait lets them finish.
        /// </summary>
        public static void ChooseFiles(params string[] paths)
        {
            Answer(f =>
            {
                Wait(300);
                ComboBox name = f.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First();
                name.Text = paths.Length == 1 ? paths[0] : string.Join(" ", paths.Select(p => "\"" + p + "\""));
                Control ok = Find<Button>(f, b => b.Text == "Open" || b.Text == "Save");
                ((Button)ok).PerformClick();
            });
        }

        public static void Wait(int ms, Func<bool> until = null)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end && (until == null || !until()))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
