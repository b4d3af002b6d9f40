/*
 * Gives the app scripted answers to its message box, Guide box and launcher calls, and records the
 * text and caption of each one.
 */
using System.Collections.Generic;
using System.Windows;
using PhoneStandIn;

namespace WlanDialer.Tests
{
    /// <summary>Answers from queues and records every message box text and launcher line.</summary>
    public class TestScreen : IPhoneScreen
    {
        public Queue<MessageBoxResult> Answers = new Queue<MessageBoxResult>();
        public Queue<int?> GuideAnswers = new Queue<int?>();
        /// <summary>
        /// Shown and Captions grow together under the lock on Shown, so equal indexes belong to the
        /// same entry; readers lock Shown as well.
        /// </summary>
        public List<string> Shown = new List<string>();
        public List<string> Captions = new List<string>();

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button)
        {
            lock (Shown) { Shown.Add(text); Captions.Add(caption); }
            // With no queued answer, a message box returns OK.
            lock (Answers) return Answers.Count > 0 ? Answers.Dequeue() : MessageBoxResult.OK;
        }
        public int? ShowGuideMessageBox(string title, string text, string[] buttons)
        {
            lock (Shown) { Shown.Add(text); Captions.Add(title); }
            // An empty Guide queue returns null, as if the box were dismissed.
            lock (GuideAnswers) return GuideAnswers.Count > 0 ? GuideAnswers.Dequeue() : null;
        }
        /// <summary>
        /// Launchers have no caption, so an empty one is added to keep the two lists aligned.
        /// </summary>
        public void ShowLauncher(string what) { lock (Shown) { Shown.Add(what); Captions.Add(""); } }
    }
}
