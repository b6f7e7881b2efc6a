using System;
using System.Collections;
using System.ComponentModel.Design;

namespace CommonGUI
{
	//For ExpandableObjects which take undefined derived classes only!
	public class HiddenAttribute : Attribute
	{
	}
	public class ElementTypeAttribute : Attribute
	{
	    Type m_Type;
		public Type ElementType
		{
			get { return m_Type; }
			set { m_Type = value; }
		}
		public ElementTypeAttribute(Type t)
		{
			m_Type = t;
		}
		public ElementTypeAttribute()
		{
			m_Type = typeof(object);
		}

	}
	public class CustomObjectEditor : ArrayEditor
	{
        Type m_ItemType;
		  // Create a new ArrayList.
	    ArrayList m_Types = new ArrayList();
		public CustomObjectEditor(Type t) : base(t)
		{
			// Examine to see if t is an array.
			if(t.IsArray) 
			{
				t = t.GetElementType();
			}
			// If item type is overridden at this level then create new items of that type.
			Type elementType;
			// Attributes are read from the element type, not the array type. Inherited ones count,
			// so a base class can set the item type for all its derived types.
			object[] elementAttributes = t.GetCustomAttributes(typeof(ElementTypeAttribute),true);
			if(elementAttributes.Length > 0)
			{
				ElementTypeAttribute elementAttribute = (ElementTypeAttribute)elementAttributes[0];
				elementType = elementAttribute.ElementType;
			}
			else
			{
				elementType = t;
			}
			// The type of a new default item comes from the attribute when one is present. The
			// list of offered types below is filtered against this same type.
			m_ItemType = elementType;
			// Get types registered with the object's assembly.
			Type[] assemblyTypes = t.Assembly.GetTypes();
			// Determine to add types based on the assembly.
			foreach(Type currentType in assemblyTypes) 
			{
				// Add to the ArrayList only if the type can be assigned by the
				// underlying element.  
				if(	elementType.IsAssignableFrom(currentType) &&
					currentType.GetCustomAttributes(typeof(HiddenAttribute),false).Length == 0)
				{
					// The element type itself also passes this check. HiddenAttribute is looked up
					// without inheritance, so hiding a base class does not hide its subclasses.
					m_Types.Add(currentType);
				}
			}
		}
		/// <summary>
		/// The types are offered in the order the assembly reports them.
		/// </summary>
		protected override Type[] CreateNewItemTypes()
		{
			// Create an array of Types but populate it from the arraylist.
			Type[] listType = new Type[m_Types.Count];
			for(int nIndex = 0; nIndex < m_Types.Count; nIndex++) 
			{
				listType[nIndex] = (Type)m_Types[nIndex];
			}
			return listType;
		}
		protected override Type CreateCollectionItemType()
		{
            return m_ItemType;
		}
	}
}
