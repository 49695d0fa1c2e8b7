// Stand-in for the phone's Microsoft.Phone.Tasks.EmailComposeTask (Windows Phone 7.1): on the phone
// Show() opens the mail editor with the fields filled in. Here there is no mail editor: Show()
// prints the mail to standard output.
using System;

namespace Microsoft.Phone.Tasks
{
    public sealed class EmailComposeTask
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            Console.WriteLine("EmailComposeTask.Show: Subject: " + Subject + "\n\n" + Body);
        }
    }
}
