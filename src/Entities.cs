using System;
using System.Collections.Generic;

namespace FruitSync
{
    class getmaxidetype20
    {
        public string apikey;
        public string tablaid;
        public string tablanev;
        public int maxgepszam;
        public long minid;
    }
    class ideellenortipus20
    {
        public string tablaid;
        public string tablanev;
        public List<maxidtype> maxidek;
        
    }

    class albantype
    {
        public Int64 asztalrendelesid;
        public int renddb;
        public int bordb;
        public int rendkdb;
        public int x_szamlakdb;
        public int szamlakdb;
        public int rendblokkdb;
        public int viptrandb;
        public int szamlakafadb;
        public int rendmoddb;

    }
    class albantype2
    {
        public string apikey;
        public List<albantype> albanok = new List<albantype>();

    }

    class albantype3
    {
        public string apikey;
        public List<long> albanok = new List<long>();
        public int tipus;

    }

}
