using System.Collections.Generic;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    /// <summary>
    /// A named, ordered list of application names. Duplicates and null names are accepted as given.
    /// </summary>
    public  class ApplicationSet
    {
        /// <summary>
        /// initializes a new object of type ApplicationSet()
        /// </summary>
        /// <param name="applicationSetName"></param>
        public ApplicationSet(string applicationSetName)
        {
            m_applicationSetName = applicationSetName;
            m_applicationNames = new List<string>();
        }
 
        /// <summary>this function will add provided application to this ApplicationSet list</summary>
        /// <param name="application">string: application name to add to this applicationSet list </param>
        public void AddApplication(string application)
        {
            m_applicationNames.Add(application);
        }
       /// <returns>Return a Count of the number of Applications in application list</returns>
        public int NumberOfApplications
        {
            get { return m_applicationNames.Count; }
        }
        /// <returns>Return this ApplicationSet name</returns>
        public string ApplicationSetName
        {
            get
            {
                return m_applicationSetName;
            }
        }
        /// <returns>Return the complete list of applications in this application set</returns>
        public IList<string> ApplicationNames
        {
            get
            {
                // The live list is returned, so callers can change it without going through
                // AddApplication.
                return m_applicationNames;
            }
        }
        /// <returns>Return the Application name at a specified list position</returns>
        /// <param name="index">int :0 .. (NumberOfApplications-1)</param>
        public string ApplicationName(int index)
        {
            // Out-of-range indexes return null instead of throwing, so a null result can mean
            // either a bad index or a stored null.
            if (index < 0)
                return null;
            
            if (index >= m_applicationNames.Count) 
                return null;
            
            return m_applicationNames[index];

        }

        private string m_applicationSetName;
        private List<string> m_applicationNames;
    }
    
}
