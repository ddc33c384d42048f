/*
 * Example client of the dome driver: does an ASCOM client's part, without COM. It creates the
 * driver as a client does (new DomeAscom.Dome(), used through IDomeV2) and reads one command per
 * line from standard input: an IDomeV2 member name and its arguments, such as "Connected true",
 * "SlewToAzimuth 120", "Azimuth" or "Action SideOfPier w", or RegisterASCOM and UnregisterASCOM,
 * which COM registration calls. For each line it prints what the member returns, "ok" when it
 * returns nothing, or the exception's type and message. At the end of input it disposes the driver.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ASCOM.DeviceInterface;
using DomeAscom;

namespace DomeClient
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            IDomeV2 dome = new Dome();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                try
                {
                    Console.WriteLine(Format(Invoke(dome, words[0], words.Skip(1).ToArray())));
                }
                catch (Exception ex)
                {
                    Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine(error.GetType().Name + ": " + error.Message);
                }
            }

            dome.Dispose();
        }

        /// <summary>
        /// A property name with no argument reads it and with one argument sets it. A method takes
        /// the arguments in order, converted to its parameter types; missing trailing ones are
        /// empty, so "Action Status" passes no parameters to the action.
        /// </summary>
        private static object Invoke(IDomeV2 dome, string name, string[] arguments)
        {
            if (name == "RegisterASCOM" || name == "UnregisterASCOM")
            {
                return typeof(Dome).GetMethod(name).Invoke(null, new object[] { typeof(Dome) });
            }

            PropertyInfo property = typeof(IDomeV2).GetProperty(name);
            if (property != null && arguments.Length == 0)
            {
                return property.GetValue(dome, null);
            }

            if (property != null)
            {
                property.SetValue(dome, Convert.ChangeType(arguments[0], property.PropertyType, CultureInfo.InvariantCulture), null);
                return null;
            }

            MethodInfo method = typeof(IDomeV2).GetMethod(name);
            if (method == null)
            {
                throw new MissingMemberException("IDomeV2", name);
            }

            object[] values = method.GetParameters()
                .Select((parameter, i) => Convert.ChangeType(i < arguments.Length ? arguments[i] : string.Empty, parameter.ParameterType, CultureInfo.InvariantCulture))
                .ToArray();
            return method.Invoke(dome, values);
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return "ok";
            }

            IEnumerable list = value as IEnumerable;
            if (list != null && !(value is string))
            {
                return string.Join(", ", list.Cast<object>());
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
