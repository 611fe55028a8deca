/*
 * Plain data holder: API key, table name, id column, machine count and minimum id.
 */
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

}
