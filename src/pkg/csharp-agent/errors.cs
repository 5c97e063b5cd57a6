using System;
using System.Collections.Generic;

namespace common_agent
{
    public class Errors : Exception
    {
        public Errors()
        {
        }

        public Errors(string message)
            : base(message)
        {
        }

        public Errors(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// MultiError contains a list of errors empty by default.
    /// Call to Append for every error detectedand it will add a new one to the list.
    /// </summary>
    public class MultiError
    {
        private List<Errors> _errors;

        public MultiError()
        {
            _errors = new List<Errors>();
        }

        /// <summary>
        /// Append a new error into the list.
        /// </summary>
        /// <param name="err">The error to be appended.</param>
        public void Append(Errors err)
        {
            _errors.Add(err);
        }

        public void Remove(Errors err)
        {
            _errors.Remove(err);
        }

        /// <summary>
        /// Return the amount of current errors in the list
        /// </summary>
        /// <returns>The amount of errors</returns>
        public int Count()
        {
            return _errors.Count;
        }

        /// <summary>
        /// Returns an array containing the current errors in the list 
        /// </summary>
        /// <returns>An array with the errors</returns>
        public Errors[] ToArray()
        {
            return _errors.ToArray();
        }

        /// <summary>
        /// Returns a list with the string message of each Error
        /// </summary>
        /// <returns>An array with the error messages</returns>
        public string[] Messages()
        {
            var messages = new List<string>();
            foreach (var err in _errors)
            {
                messages.Add(err.Message);
            }

            return messages.ToArray();
        }

        /// <summary>
        /// Returns a string composed by all errors messages
        /// </summary>
        /// <returns>Messages in a string</returns>
        public string FullMessage()
        {
            if (Count() == 0)
            {
                return "";
            }

            var message = "Errors (" + Count() + "):";
            string[] messages = Messages();
            for (int i = 0; i < Count(); i++)
            {
                message += $"\n\t{i + 1}: {messages[i]}";
            }

            return message;
        }

        /// <summary>
        /// Clears the array of messages
        /// </summary>
        public void Reset()
        {
            _errors.Clear();
        }
    }

    /// <summary>
    /// ErrorNotifications contains a dictionary with identified errors that can be used to track, check,
    /// notify or even periodically be notified from the core.
    /// </summary>
    public class ErrorNotifications
    {
        // Notifications list containing named errors
        private Dictionary<string, Errors> _notifications;

        /// <summary>
        /// Creates an empty notifications list.
        /// </summary>
        public ErrorNotifications()
        {
            _notifications = new Dictionary<string, Errors>();
        }

        /// <summary>
        /// Checks if the chosen key exists in the dictionary
        /// </summary>
        /// <param name="key">A unique key to refer to the error notification</param>
        /// <returns>True if the key already exists in the dictionary, False if key is not found.</returns>
        public bool Contains(string key)
        {
            return _notifications.ContainsKey(key);
        }

        /// <summary>
        /// Insert or update a new error notification
        /// </summary>
        /// <param name="key">A unique key to refer to the error notification</param>
        /// <param name="error">An error chosen to be identified.</param>
        public void Save(string key, Errors error)
        {
            if (_notifications.ContainsKey(key))
            {
                _notifications[key] = error;
            }
            else
            {
                _notifications.Add(key, error);
            }
        }

        /// <summary>
        /// Removes an error notification
        /// </summary>
        /// <param name="key">A unique key to refer to the error notification</param>
        public void Remove(string key)
        {
            if (_notifications.ContainsKey(key))
            {
                _notifications.Remove(key);
            }
        }

        /// <summary>
        /// Returns the amount of error notifications
        /// </summary>
        public int Count()
        {
            return _notifications.Count;
        }

        /// <summary>
        /// Returns a message composed by all the notifications identified in a single string
        /// </summary>
        public string Message()
        {
            if (_notifications.Count == 0)
            {
                return "";
            }

            string message = "Errors (" + _notifications.Count + "):";
            int count = 1;
            foreach (var (key, err) in _notifications)
            {
                message += $"\n\t({count}) {key}: {err.Message}";
                count++;
            }

            return message;
        }

        /// <summary>
        /// Returns a message composed by all the notifications identified
        /// </summary>
        public Errors Error()
        {
            if (Count() == 0)
            {
                return null;
            }

            return new Errors(Message());
        }

        /// <summary>
        /// Removes all notifications from the list
        /// </summary>
        public void Reset()
        {
            _notifications.Clear();
        }
    }
}
