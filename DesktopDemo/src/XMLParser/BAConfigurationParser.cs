/*
 * Looks up values in an XML file found through the BladeClient_Home environment variable and
 * returns them after a character transform. One lazily created instance loads the file's entry
 * elements once, and GetValue then scans those elements by attribute value.
 */
using System;
using System.Xml;
using DesktopDemo.Server.Settings;

namespace XMLParser
{
	internal class BAConfigurationParser
	{
		private static BAConfigurationParser objInstance = null;

        private static DesktopDemo.Server.Settings.VOIPConfiguration voipConfiguration = DesktopDemo.Server.Settings.VOIPConfiguration.getInstance();

		private XmlDocument xDoc;
		private XmlNodeList nodes;
		string BAHome="";
        private BAConfigurationParser()
		{
			// The file is loaded only when IsSentralBuild is set; otherwise no document or node
			// list is created.
			if(voipConfiguration.IsSentralBuild)
		    {
                BAHome = Environment.GetEnvironmentVariable("BladeClient_Home");
			    if(BAHome == null)
			    {
				    throw new ArgumentException("BladeClient_Home Enviornment variable not found");
			    }
			    xDoc=new XmlDocument();
			    // With no resolver, Load does not fetch external DTDs or entities.
			    xDoc.XmlResolver = null;
			    xDoc.Load (BAHome + "\\configuration\\properties\\BAConfiguration.xml");
			    nodes=xDoc.GetElementsByTagName("entry");
		    }
		}

		public static BAConfigurationParser GetInstance()
		{
			if(objInstance == null)
			{
				objInstance = new BAConfigurationParser();
			}
			return objInstance;
		}
		public string GetValue(string key)
		{
 
			for(int j=0;j<nodes.Count;j++)
			{
				XmlNode node=nodes.Item(j);
				XmlAttributeCollection col=node.Attributes;						
				for(int i=0;i< col.Count;i++)
				{
					// The key is matched against any attribute of the entry, whatever its name,
					// and the first match wins.
					if(col.Item(i).Value.Equals(key))
					{						
						char[] ch = node.InnerXml.ToCharArray();
						char[] rv=new char[ch.Length];
						int rLength=0;
						
						// InnerXml keeps entity references, so "&lt;" and "&gt;" each become one
						// fixed character and their three trailing characters are skipped. Every
						// other character has its code lowered by 5, and an '&' that starts any
						// other reference is dropped on its own.
						for(int r=0;r<ch.Length;r++)
						{
							if(ch[r] == '&')
							{
								if(ch[r+1]=='l')
								{
									rv[rLength++]='7';
									r=r+3;
								}
								else if(ch[r+1]=='g')
								{
									rv[rLength++]='9';
									r=r+3;
								}
							}
							else
							{
								rv[rLength++]=(char)(ch[r]-5);
							}
						}
						return new String(rv).Substring (0,rLength).Trim();
					}
				}
			}
			// Returned when no entry has an attribute equal to key.
			return null;
		}
	}
}
