using System;
using System.Linq;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	public class FormsTests
	{
		static string Shown(TreeListView tree) => string.Join(",", tree.Items.Cast<ListViewItem>().Select(i => i.Text));

		// The process explorer adds a root, then its children to the root already in the tree; the
		// list shows the children of expanded items only, and the selection gives back the Tag.
		[Fact]
		public void TreeListViewShowsChildrenOfExpandedItemsInTreeOrder()
		{
			var form = new Form();
			var tree = new TreeListView();
			tree.Columns.Add("Process");
			form.Controls.Add(tree);
			form.Show();
			var a = new ProcessListItem("a", 0) { Tag = 0 };
			a.Collapse();
			tree.GetItems().Add(a);
			a.GetItems().Add(new ProcessListItem("a1", 1) { Tag = 1 });
			var c = new ProcessListItem("c", 2) { Tag = 2 };
			c.Expand();
			tree.GetItems().Add(c);
			var d = new ProcessListItem("d", 3) { Tag = 3 };
			d.Expand();
			c.GetItems().Add(d);
			d.GetItems().Add(new ProcessListItem("d1", 4) { Tag = 4 });
			c.GetItems().Add(new ProcessListItem("c2", 5) { Tag = 5 });
			Assert.Equal("a,c,d,d1,c2", Shown(tree));
			Assert.Equal(2, tree.Items[3].IndentCount);

			a.Expand();
			Assert.Equal("a,a1,c,d,d1,c2", Shown(tree));
			c.Collapse();
			Assert.Equal("a,a1,c", Shown(tree));
			c.Expand();
			Assert.Equal("a,a1,c,d,d1,c2", Shown(tree));

			tree.Items[4].Selected = true;
			Assert.Equal(1, tree.GetSelectedItems().Count);
			Assert.Equal(4, (int)tree.GetSelectedItems()[0].Tag);

			tree.GetItems().Clear();
			Assert.Equal(0, tree.GetItems().Count);
			Assert.Equal("", Shown(tree));
			form.Close();
		}

		// With a sorter whose order is not None, siblings are placed by the column's text.
		[Fact]
		public void TreeListViewSortsSiblingsByColumnSorter()
		{
			var tree = new TreeListView();
			var sorter = new SortHelper.ColumnSorter();
			sorter.SetColumn(1);
			tree.SetColumnSorter(sorter);
			tree.SetSorting(SortOrder.Descending);
			foreach (var (name, company) in new[] { ("x", "b"), ("y", "c"), ("z", "a") })
			{
				var item = new ProcessListItem(name, 0);
				item.SubItems.Add(company);
				tree.GetItems().Add(item);
			}
			Assert.Equal("y,x,z", Shown(tree));
			tree.SetSorting(SortOrder.None);
			tree.GetItems().Add(new ProcessListItem("w", 0));
			Assert.Equal("y,x,z,w", Shown(tree));
		}

		static string Answer(Action<Form> act)
		{
			var timer = new Timer { Interval = 100 };
			timer.Tick += (s, e) =>
			{
				var box = Application.OpenForms.OfType<InputBox>().FirstOrDefault();
				if (box == null)
					return;
				timer.Stop();
				act(box);
			};
			timer.Start();
			string text = InputBox.ShowInputBox("Set new APM value", "valid range: 1 to 254", "Custom Advanced Power Management value", "128");
			timer.Dispose();
			return text;
		}

		[Fact]
		public void InputBoxReturnsTypedTextOnOkAndEmptyOnCancel()
		{
			Assert.Equal("200", Answer(box =>
			{
				var input = box.Controls.OfType<TextBox>().Single();
				Assert.Equal("128", input.Text);
				input.Text = "200";
				((Button)box.AcceptButton).PerformClick();
			}));
			Assert.Equal("", Answer(box =>
			{
				box.Controls.OfType<TextBox>().Single().Text = "7";
				((Button)box.CancelButton).PerformClick();
			}));
		}
	}
}
