/*
 * Drives the modal SharePointOrganizer.ManageSites dialog from a WinForms timer, which ticks on
 * the same thread while the dialog's message loop runs. Each tick lists Application.OpenForms,
 * takes the last form as the top one and the first form's ListBox as the site list, and moves a
 * step counter forward. The steps are: remove the second site, add a site with a bare host name,
 * close the window that then appears, add the site again with a full URL, then read the list and
 * close. Each action is recorded in seen, which is checked once ManageSites returns.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SharePointLibrary.Tests
{
    public class SitesDialogTests
    {
        /// <summary>
        /// Only the form's direct controls are searched, not controls nested in panels; a null text
        /// matches any control of type T, and null is returned when nothing matches.
        /// </summary>
        private static T FindControl<T>(Form form, string text) where T : Control
        {
            foreach (Control control in form.Controls)
            {
                if (control is T && (text == null || control.Text == text))
                {
                    return (T)control;
                }
            }

            return null;
        }

        private static void Click(Form form, string text)
        {
            // The click is posted with BeginInvoke so that it runs after the tick handler returns;
            // a button that opens a modal dialog would otherwise block the handler until that
            // dialog closed.
            form.BeginInvoke(new MethodInvoker(FindControl<Button>(form, text).PerformClick));
        }

        [Fact]
        public void ManageSitesAddsAndRemovesSitesThroughTheDialogs()
        {
            SharePointOrganizer organizer = new SharePointOrganizer();
            organizer.Sites.Add(new SharePointSite("http://a.example/", "alice", "secret"));
            organizer.Sites.Add(new SharePointSite("http://b.example/", "bob", "secret"));
            // The icon is set so the test can check that each dialog shows
            // ConfigurationSettings.Icon; it is cleared again once ManageSites returns.
            ConfigurationSettings.Icon = SystemIcons.Application;
            List<string> seen = new List<string>();
            int step = 0;
            int ticks = 0;
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate(object sender, System.EventArgs e)
            {
                List<Form> forms = new List<Form>();
                foreach (Form form in Application.OpenForms)
                {
                    forms.Add(form);
                }

                Form top = forms.Count > 0 ? forms[forms.Count - 1] : null;
                // The sites dialog is taken to be the first open form, so sites is its ListBox.
                ListBox sites = forms.Count > 0 ? FindControl<ListBox>(forms[0], null) : null;

                if (step == 0 && top != null && top.Text == "SharePoint sites")
                {
                    seen.Add(top.Icon == ConfigurationSettings.Icon ? "sites dialog with icon" : "sites dialog");
                    sites.SelectedIndex = 1;
                    // Remove is clicked at once and takes b.example at index 1, while Add... is
                    // posted, because a Credentials dialog opens from it.
                    FindControl<Button>(top, "Remove").PerformClick();
                    Click(top, "Add...");
                    step = 1;
                }
                else if ((step == 1 || step == 3) && top != null && top.Text == "Credentials")
                {
                    seen.Add(top.Icon == ConfigurationSettings.Icon ? "credentials with icon" : "credentials");
                    List<TextBox> boxes = new List<TextBox>();
                    foreach (Control control in top.Controls)
                    {
                        if (control is TextBox)
                        {
                            boxes.Add((TextBox)control);
                        }
                    }

                    // The text boxes are filled in control order; the first pass gives a bare host
                    // name, and the second gives a full https URL.
                    boxes[0].Text = step == 1 ? "c.example" : "https://c.example/";
                    boxes[1].Text = "carol";
                    boxes[2].Text = "secret";
                    Click(top, "OK");
                    step++;
                }
                else if (step == 2 && forms.Count == 3)
                {
                    seen.Add("refused");
                    top.Close();
                    step = 3;
                }
                else if (step == 4 && forms.Count == 1)
                {
                    foreach (object item in sites.Items)
                    {
                        seen.Add(item.ToString());
                    }

                    Click(forms[0], "Close");
                    step = 5;
                }
                else if (++ticks > 100)
                {
                    // stuck: close everything so that the test fails instead of hanging
                    for (int i = forms.Count - 1; i >= 0; i--)
                    {
                        forms[i].Close();
                    }
                }
            };
            timer.Start();

            SharePointSite added = organizer.ManageSites();
            timer.Stop();
            ConfigurationSettings.Icon = null;

            Assert.Equal(new string[] { "sites dialog with icon", "credentials with icon", "refused", "credentials with icon", "http://a.example/", "https://c.example/" }, seen.ToArray());
            Assert.Equal("carol", added.UserName);
            // ManageSites returns the site it added, which now comes second in organizer.Sites,
            // after a.example.
            Assert.Equal(new SharePointSite[] { organizer.Sites[0], added }, organizer.Sites.ToArray());
            Assert.Equal("http://a.example/", organizer.Sites[0].Url);
        }
    }
}
