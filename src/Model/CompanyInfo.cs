/*
 * Holds a company name and a logo file name as plain get/set properties over private fields, with
 * no checks on stored values.
 */
using SQLite;
using System;
using System.ComponentModel.DataAnnotations;

namespace WeighbridgeModule.Model {
    [Serializable]
    class CompanyInfo {
        string m_companyName;
        string m_logoFilename;

        public string CompanyName {
            get { return m_companyName; }
            set { m_companyName = value; }
        }

        public string LogoFilename {
            get { return m_logoFilename; }
            set { m_logoFilename = value; }
        }
    }
}
