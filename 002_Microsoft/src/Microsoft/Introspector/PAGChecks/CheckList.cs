namespace Microsoft.Introspector.PAGChecks
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Compiler;
	using System.Globalization;
	using System.Reflection;
	using System.Resources;

	/// <summary>
	/// Strongly typed list of CheckItem built on CollectionBase. CheckListItems is a separate
	/// ArrayList and is not the list's contents.
	/// </summary>
	public class CheckList : CollectionBase
	{
		public AssemblyNode AssNode;
		public string Name;
		public CultureInfo cultureInfo;
		public ArrayList CheckListItems;
		public string ResourceName;
		public Assembly ResourceAssembly;
		public bool IsEnabled = true;

		public CheckList(AssemblyNode assNode, ArrayList checkListItems, string resourceName, Assembly resourceAssembly)
		{
			this.AssNode = assNode;
			// assNode must not be null.
			this.Name = assNode.Name.ToString();
			this.CheckListItems = (ArrayList)checkListItems;
			this.ResourceName = resourceName;
			this.ResourceAssembly = resourceAssembly;
		}

		// Indexer to allow shortcut access to items in the list.
		public CheckItem this[int index]
		{
			get { return (CheckItem)List[index]; }
			set
			{
				// Only this setter and Add set the back-reference. Insert stores the item with
				// whatever checkList it already had.
				value.checkList = this;
				List[index] = value;
			}
		}

		// Methods to provide strongly typed access to underlying collection.
		public int Add(CheckItem value)
		{
			value.checkList = this;
			return List.Add(value);
		}

		public int IndexOf(CheckItem value)
		{
			return List.IndexOf(value);
		}

		public void Insert(int index, CheckItem value)
		{
			List.Insert(index, value);
		}

		public void Remove(CheckItem value)
		{
			List.Remove(value);
		}

		public bool Contains(CheckItem value)
		{
			// Will be true if value is of type CheckItem, 
			// not if it is of any of the underlying checkList of CheckItem 
			return List.Contains(value);
		}

		// Fires before OnSet when a CheckItem is being added to the list.
		protected override void OnInsert(Int32 index, Object value)
		{
			// Null fails the type test, so null items are rejected too.
			if (!(value is CheckItem))
				throw new ArgumentException("value must be of type CheckItem.", "value");
		}

		// Fires before OnRemove and OnClear when a CheckItem is being removed from the list.
		protected override void OnRemove(Int32 index, Object value)
		{
			if (!(value is CheckItem))
				throw new ArgumentException("value must be of type CheckItem.", "value");
		}

		// Fires after OnInsert.
		protected override void OnSet(Int32 index, Object oldValue, Object newValue)
		{
			if (!(newValue is CheckItem))
				throw new ArgumentException("newValue must be of type CheckItem.", "newValue");
		}

		// Fires after all other operations that affect the list.
		protected override void OnValidate(Object value)
		{
			if (!(value is CheckItem))
				throw new ArgumentException("value must be of type CheckItem.");
		}
	}
}
