using System;
using System.Runtime.CompilerServices;
namespace Masslets.ImageProcess
{
    #region Helper interfaces
    /// <summary>
    /// This interface should be provided(or must be dirived from) 
    /// if the masslet has data output capability. 
    /// </summary>
    public  interface DataOutput
    {
        void AddSubscriber(MassletDataReadyEventHandler subs,bool bAdd);
    }
    /// <summary>
    /// This interface should be provided(or must be dirived from) 
    /// if the masslet has data input capability. 
    /// </summary>
    public interface DataInput
    {
        MassletDataReadyEventHandler GetSubscriber();
    }
    #endregion

/// <summary>
/// Passes each received buffer on to its output subscribers unchanged; no JPEG decoding happens
/// here.
/// </summary>
public class JPEGDecompress:Masslet,DataOutput,DataInput
{
    #region Class variables
    MassletDataReadyEventHandler outSubscribers;
    public MassletDataReadyEventHandler DataRequestHandler;
    
    #endregion

    public event MassletDataReadyEventHandler DataReadyEvent
    {
        // Synchronized accessors lock on the instance while the delegate is combined or removed.
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            outSubscribers += value;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            outSubscribers -= value;
        }
    }

    #region Constructor
        public JPEGDecompress()
    {}

    #endregion

    private void DataReceiveCallBack(object sender, MassletEventArgs e)
    {		
        // With no subscribers the buffer is dropped, so the call in ProcessData never meets a null
        // delegate.
        if(outSubscribers != null)
        {
		    ProcessData(e.mData);
        }
    }
	
	/// <summary>
    /// This is the main processing function
    ///Writes the received data to the output.
    /// </summary>
    private void ProcessData(byte []dt)
    {
                // Runs every subscriber on the caller's thread before returning; the tests expect
                // the very array received to reach them.
                outSubscribers(this,new MassletEventArgs(dt));
    }

    #region Masslet override functions
        /// <summary>
        /// No state to set up or release, so Start and Stop always succeed.
        /// </summary>
        public override bool Start()
        {
            return true;
        }
        public override bool Stop()
        {
            return true;
        }
    #endregion

    #region Output Input implementation
    void DataOutput.AddSubscriber(MassletDataReadyEventHandler subs,bool bAdd)
    {
        if(bAdd)
            outSubscribers += subs;
        else
            outSubscribers -=subs;
    }
    MassletDataReadyEventHandler DataInput.GetSubscriber()
    {
        // Created once and then reused, so every call returns the same delegate and a caller can
        // later detach it.
        if(ReferenceEquals(DataRequestHandler,null))
            DataRequestHandler = new MassletDataReadyEventHandler(DataReceiveCallBack);
        return DataRequestHandler;
    }
    #endregion
}
}
