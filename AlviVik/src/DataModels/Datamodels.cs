/*
 * Two plain holders of values: DataModel stores a timestamp with four doubles named as kN, kip, mm
 * and in values, and PkLoadDataModel stores an id with two doubles named as kN and kip maxima. The
 * constructors only copy their arguments, and neither converts one unit's value into another.
 */
using AlviVik.Helpers;
using System;

namespace AlviVik.DataModels
{
    class DataModel
    {
        public DateTime date { get; set; }
        public double kNValue { get; set; }
        public double kipValue { get; set; }
        public double mmValue { get; set; }
        public double inValue { get; set; }

        public DataModel(DateTime dateTime, double kNs, double kips, double mms, double ins)
        {
            this.date = dateTime;
            this.kNValue = kNs;
            this.kipValue = kips;
            this.mmValue = mms;
            this.inValue = ins;
        }
    }

    class PkLoadDataModel
    {
        public int Id { get; set; }
        public double kNMaxValue { get; set; }
        public double kipMaxValue { get; set; }

        public PkLoadDataModel(int id, double kNs, double kips)
        {
            this.Id = id;
            this.kNMaxValue = kNs;
            this.kipMaxValue = kips;
        }
    }
}
