/*
 * Lists the shared help topics, selects the first one on construction, and copies the selected
 * topic's title and body into the two text elements.
 */
using System.Windows;
using System.Windows.Controls;

namespace DuplicateFinder.App;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        TopicList.ItemsSource = HelpTopics.All;
        TopicList.SelectedIndex = 0;
    }

    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TopicList.SelectedItem is HelpTopic topic)
        {
            TopicTitle.Text = topic.Title;
            TopicBody.Text = topic.Body;
        }
    }
}
