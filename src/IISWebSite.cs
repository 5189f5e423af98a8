using System;

namespace DeleteSites
{
	///<summary>
	///Provide Characteristic of a IIS website
	///</summary>
	public class IISWebSite
	{
        private string SiteName;
        private string SitePath;
        private string SiteHome;
        private int index;

        ///<summary>
        ///Index of website
        ///</summary>
        public int Index
        {
            set
            {
                this.index = value;
            }
            get
            {
                return this.index;
            }
        }

        ///<summary>
        ///Name of website
        ///</summary>
        public string Name
        {
            set
            {
                this.SiteName = value;
            }
            get
            {
                return this.SiteName;
            }
        }

        ///<summary>
        ///Path of website
        ///</summary>
        public string Path
        {
            set
            {
                this.SitePath = value;
            }
            get
            {
                return this.SitePath;
            }
        }

        ///<summary>
        ///Root of website
        ///</summary>
        public string Home
        {
            set
            {
                this.SiteHome = value;
            }
            get
            {
                return this.SiteHome;
            }
        }
	}
}
