/*
 * Edits the set of rights held by one profile, chosen in a combo box, shown as a tree of right
 * groups with check boxes. selectProfile is the shared state. refresh copies its rights into each
 * Right's and RightGroup's value flag for display, and the check handlers add or remove Right
 * objects in selectProfile.rights before calling refresh again. Changes stay in memory until the
 * validate button saves the profile. A group's box is ticked whenever at least one of its rights
 * is held.
 */
using Mediatheque.Entity;
using System;
using System.Windows;
using System.Linq;
using Mediatheque.Tools;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour RightManager.xaml
    /// </summary>
    public partial class RightManager : Window
    {
        private CurrentSession currentSession = CurrentSession.getInstance();
        /// <summary>
        /// Profile being edited; only comboBox_SelectionChanged assigns it, and refresh and every
        /// handler read it.
        /// </summary>
        private Profile selectProfile;
        private System.Collections.Generic.List<Profile> profileList;
        private System.Collections.Generic.List<RightGroup> groupRights;

        public RightManager()
        {
            InitializeComponent();
            InitializeInterface();
           
        }

        private void InitializeInterface()
        {
           groupRights 
           = RightGroup.GetAll("").OrderBy(r => r.name).ToList();

           profileList = Profile.GetAll().OrderBy(p => p.name).ToList();

            comboBoxProfile.ItemsSource = profileList;
            // refresh below reads selectProfile, which comboBox_SelectionChanged sets when the
            // selection changes.
            comboBoxProfile.SelectedIndex = 0;

            treeView.ItemsSource = groupRights;
            refresh();
        }

        private void refresh()
        {
            foreach (RightGroup group in groupRights)
            {
                int value = 0;
                foreach (Right r in group.children)
                {
                    // First right of the profile equal to r, or null if the profile lacks it.
                    Right right = selectProfile.rights.Where(rr => rr.Equals(r)).ElementAtOrDefault(0);
                    if (right != null)
                    {
                        r.value = true;
                        group.value = true;
                        value++;
                    }
                    else r.value = false;
                }

                // Example: for a group of three rights with one held, that child ends true, the
                // other two false and the group true; with none held, the group is false.
                if (value == 0)
                {
                    group.value = false;
                }
            }
            // Redraws the tree so the check boxes show the value flags just set.
            treeView.Items.Refresh();
        }

        private void comboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ComboBox comboBox = (System.Windows.Controls.ComboBox)sender;
            selectProfile = (Profile)comboBox.SelectedItem;
            refresh();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // When Save returns false, this method shows nothing, and the edits stay in memory for
            // another try.
            if (selectProfile.Save(null))
            {
                Profile.reset();
                // If the signed-in user has the edited profile, the session takes this instance so
                // the user holds the edited rights object.
                if (CurrentSession.getInstance().userConnected.profile.Equals(this.selectProfile))
                {
                    //Met à jour le profil si le profil est celui de l'utilisateur connecté
                    CurrentSession.getInstance().userConnected.profile = this.selectProfile;
                }
                MessageBox.Show("Les droits du groupe '" + selectProfile.name + "' ont été modifiés", "Information");
            }
        }

        private void checkedYesNo(object sender, RoutedEventArgs e)
        {
            // refresh rebuilds the tree, and a group box ticked there by its binding is not loaded
            // yet: only a user's tick grants the whole group.
            if (!((System.Windows.Controls.CheckBox)sender).IsLoaded) return;
            if (((System.Windows.Controls.CheckBox)sender).DataContext is Right)
            {
                // Contains guards against adding the same right twice.
                if (!selectProfile.rights.Contains(((System.Windows.Controls.CheckBox)sender).DataContext as Right))
                {
                    selectProfile.rights.Add(((System.Windows.Controls.CheckBox)sender).DataContext as Right);
                    refresh();
                }
            }
            else if (((System.Windows.Controls.CheckBox)sender).DataContext is RightGroup)
            {
                RightGroup rightGroup = ((System.Windows.Controls.CheckBox)sender).DataContext as RightGroup;
                // Ticking a group adds every child the profile lacks.
                foreach (Right right in rightGroup.children)
                {
                    if (!selectProfile.rights.Contains(right))
                    {
                        selectProfile.rights.Add(right);
                        right.value = true;
                    }
                }
                refresh();
            }
        }
        private void uncheckedYesNo(object sender, RoutedEventArgs e)
        {
            // Unticks need no IsLoaded guard: an untick caused by refresh only happens where the
            // profile already lacks that right, or every right of the group, so nothing is
            // removed.
            if (((System.Windows.Controls.CheckBox)sender).DataContext is Right)
            {
                if (selectProfile.rights.Contains(((System.Windows.Controls.CheckBox)sender).DataContext as Right))
                {
                    selectProfile.rights.Remove(((System.Windows.Controls.CheckBox)sender).DataContext as Right);
                    ((Right)((System.Windows.Controls.CheckBox)sender).DataContext).value = false;
                    refresh();
                }
            }
            else if (((System.Windows.Controls.CheckBox)sender).DataContext is RightGroup)
            {
                RightGroup rightGroup = ((System.Windows.Controls.CheckBox)sender).DataContext as RightGroup;
                foreach (Right right in rightGroup.children)
                {
                    if (selectProfile.rights.Contains(right))
                    {
                        selectProfile.rights.Remove(right);
                        right.value = false;
                    }
                }
                refresh();
            }
        }

        /// <summary>
        /// Grants every right of every group to the selected profile; rights already held are
        /// skipped.
        /// </summary>
        private void checkedAll(object sender, RoutedEventArgs e)
        {
            foreach (RightGroup group in groupRights)
            {
                foreach (Right right in group.children)
                {
                    if (!selectProfile.rights.Contains(right))
                    {
                        selectProfile.rights.Add(right);
                        right.value = true;
                    }
                }
            }
            refresh();
        }
        /// <summary>
        /// Removes every right listed in the tree from the selected profile.
        /// </summary>
        private void uncheckedAll(object sender, RoutedEventArgs e)
        {
            foreach (RightGroup group in groupRights)
            {
                foreach (Right right in group.children)
                {
                    if (selectProfile.rights.Contains(right))
                    {
                        selectProfile.rights.Remove(right);
                        right.value = false;
                    }
                }
            }
            refresh();
        }
    }
}
