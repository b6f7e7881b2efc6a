/*
 * Runs a test point's actions in array order, first copying the positional Args into each action's
 * ArgumentAttribute-marked properties, then calling that action's Execute. The base
 * TestPointAction.Execute does nothing, and the action array starts empty, so Execute does nothing
 * until actions are added.
 */
using System;
using System.ComponentModel;

namespace CommonGUI
{
	/// <summary>
	/// A test point within the main test loop
	/// </summary>

	public class ArgumentAttribute : System.Attribute {}

	[Serializable]
	public class TestPointAction 
	{
		private string m_strName = "TestPointAction";
		public string ActionName
		{
			get { return this.m_strName; }
			set { this.m_strName = value; }
		}
		public virtual void Execute() {}
	}

	[Serializable]
    [Editor(typeof(CustomObjectEditor), typeof(System.Drawing.Design.UITypeEditor))]
	public class TestPoint 
	{
		private string m_strName = "TestPoint";
		public string TestPointName
		{
			get { return this.m_strName; }
			set { this.m_strName = value; }
		}
		// Array of top level BaseTestPointAction
		protected TestPointAction[] m_BaseTPAs = new TestPointAction[0];
		public TestPoint(string _Name)
		{
			this.TestPointName = _Name;
		}
		public virtual void Execute(params Object[] Args)
		{
			foreach(TestPointAction item in m_BaseTPAs)
			{
				// The index restarts for each action, so every action reads from Args[0] onward;
				// too few Args throws IndexOutOfRangeException.
				int i = 0;
				Type itemType = item.GetType();
				System.Reflection.PropertyInfo[] pis = itemType.GetProperties();
				foreach(System.Reflection.PropertyInfo pi in pis)
				{
					if(Attribute.GetCustomAttribute(pi, typeof(ArgumentAttribute)) != null)
					{
						pi.SetValue(item, Args[i], null);
						i ++;
					}
				}
				item.Execute();
			}
		}
	}
}
