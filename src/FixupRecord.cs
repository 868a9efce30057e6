/*
 * Groups a product code and file id with two sets of four integers, a bad set and a new set, and
 * its constructor assigns each argument to the field of the same name.
 */
namespace Microsoft.TalnoMex
{
    public struct FixupRecord
    {
        /// <summary>
        /// Being a struct with public fields, assigning a record to another variable copies it, so
        /// later edits affect only that copy.
        /// </summary>
        public string ProductCode;
        public string FileId;
        public int BadHash1;
        public int BadHash2;
        public int BadHash3;
        public int BadHash4;
        public int NewHash1;
        public int NewHash2;
        public int NewHash3;
        public int NewHash4;

        public FixupRecord(string productCode, string fileId, 
            int badHash1, int badHash2, int badHash3, int badHash4, 
            int newHash1, int newHash2, int newHash3, int newHash4)
        {
            this.ProductCode = productCode;
            this.FileId = fileId;
            this.BadHash1 = badHash1;
            this.BadHash2 = badHash2;
            this.BadHash3 = badHash3;
            this.BadHash4 = badHash4;
            this.NewHash1 = newHash1;
            this.NewHash2 = newHash2;
            this.NewHash3 = newHash3;
            this.NewHash4 = newHash4;
        }
    }
}
