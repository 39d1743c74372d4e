using System;
using System.Collections.Generic;
using Agilent.Cdf.Api.Hardware.FrontPanel;

namespace FrontPanel.Tests
{
    /// <summary>
    /// Sets stand-in settings (environment variables) for the length of a test.
    /// </summary>
    sealed class Settings : IDisposable
    {
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public Settings(params string[] nameValuePairs)
        {
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                saved[nameValuePairs[i]] = Environment.GetEnvironmentVariable(nameValuePairs[i]);
                Environment.SetEnvironmentVariable(nameValuePairs[i], nameValuePairs[i + 1]);
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> pair in saved)
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }
    }

    static class Panel
    {
        /// <summary>
        /// Opens the stand-in panel, runs the body, then closes and disposes the panel.
        /// </summary>
        public static void With<T>(Func<T> open, Action<T> body) where T : FrontPanelObject
        {
            T panel = open();
            try
            {
                body(panel);
            }
            finally
            {
                panel.Close();
                panel.Dispose();
            }
        }

        public static void With(Action<FrontPanelObject> body)
        {
            With(() => new FrontPanelObject(), body);
        }

        /// <summary>A raw 63-byte command: CoID 1, the command, its parameters.</summary>
        public static byte[] Command(CommandSetOne command, params byte[] parameters)
        {
            byte[] cmd = new byte[63];
            cmd[0] = 1;
            cmd[1] = (byte)command;
            cmd[2] = (byte)parameters.Length;
            Array.Copy(parameters, 0, cmd, 4, parameters.Length);
            return cmd;
        }
    }
}
