namespace Telvanor.WraperOpenLDV
{
    // Врапер для int
    public class pInt
    {
        public pInt(int v)
        {
            // Mutable integer holder, so a value can be changed and then read back by the caller.
            this.Value = v;
        }
        public pInt()
        {
            this.Value = 0;
        }
        // Взять значение
        public int Get()
	    {
		    return this.Value;
	    }
        // Установить значение
        public void  Set(int v)
	    {
		    this.Value = v;
	    }
	   
	    ///  хранит значение
	    private int Value;
    };
}
