/*
 * Holds a database name together with two lists, one of SQL files and one called ComList, as a
 * plain settable container. The copy constructor shares the source's ArrayList instances rather
 * than copying them, so changes to either object's lists show in both.
 */
using System.Collections;

namespace DBEnginSys
{
    public class Database
    {
            ///<summary>
            ///sql文件列表
            ///</summary>
            private ArrayList sqlFiles = new ArrayList();
            ///<summary>
            ///sql文件列表
            ///</summary>
            public ArrayList SqlFiles
            {
                get { return sqlFiles; }
                set { sqlFiles = value; }
            }
            ArrayList comList = new ArrayList();
            public ArrayList ComList
            {
                get { return comList; }
                set { comList = value; }
            }
            private string dbName = "";
            public string DBName
            {
                get { return dbName; }
                set { dbName = value; }

            }

            public Database()
            {

            }
            /// <summary>
            /// Only references are copied: both objects then hold the same two ArrayList instances.
            /// </summary>
            public Database(Database db)
            {
                sqlFiles = db.SqlFiles;
                comList = db.ComList;
                dbName = db.DBName;
            }

            
        }
}
