using System;
using CommonGUI;

namespace CommonGUIExample
{
	/// <summary>
	/// Prints the types CustomObjectEditor offers for an array of test points, then runs a test
	/// point whose actions take their [Argument] properties from Execute's arguments.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// LoginPoint inherits ElementType(ExamplePoint), so every ExamplePoint but the hidden
			// one is offered.
			ExampleEditor editor = new ExampleEditor(typeof(LoginPoint[]));
			Console.WriteLine("New items: " + editor.ItemType.Name);
			foreach(Type type in editor.Offered)
				Console.WriteLine("Offered: " + type.Name);

			new LoginPoint().Execute("alice", "alice-pw");
		}
	}

	// Gives out what the editor's dialog offers.
	class ExampleEditor : CustomObjectEditor
	{
		public ExampleEditor(Type t) : base(t) {}
		public Type[] Offered { get { return CreateNewItemTypes(); } }
		public Type ItemType { get { return CreateCollectionItemType(); } }
	}

	[ElementType(typeof(ExamplePoint))]
	public class ExamplePoint : TestPoint
	{
		public ExamplePoint() : base("Example") {}
	}

	// Logs on, then lists the user's home.
	public class LoginPoint : ExamplePoint
	{
		public LoginPoint()
		{
			TestPointName = "Login";
			m_BaseTPAs = new TestPointAction[] { new LoginAction(), new ListAction() };
		}
	}

	// Never offered by the editor.
	[Hidden]
	public class HiddenPoint : ExamplePoint
	{
	}

	public class LoginAction : TestPointAction
	{
		private string m_strUser;
		private string m_strPassword;
		[Argument] public string User { get { return m_strUser; } set { m_strUser = value; } }
		[Argument] public string Password { get { return m_strPassword; } set { m_strPassword = value; } }

		public override void Execute()
		{
			Console.WriteLine("LoginAction: User=" + User + " Password=" + Password);
		}
	}

	// Takes the first argument too: each action's arguments start from the first.
	public class ListAction : TestPointAction
	{
		private string m_strUser;
		[Argument] public string User { get { return m_strUser; } set { m_strUser = value; } }

		public override void Execute()
		{
			Console.WriteLine("ListAction: User=" + User);
		}
	}
}
