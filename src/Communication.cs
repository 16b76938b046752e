/*
 * Runs a worker thread, started by the constructor, that reads registers on a schedule and
 * delivers the readings to per-request queues. Callers enqueue ModRegPeriodic items on
 * RequestPeriodic. The thread moves each item into Regs for timing and into DispatchVal for
 * delivery. On each pass it reads the due entries module by module, over telnet on port 23 or
 * Modbus TCP on port 502, and enqueues a ModuleValue array on the entry's queue. CommPar holds the
 * shared flags: Connected gates bWrite and bRead, ReqestCyclicReads gates polling, SocketClose
 * drops the Modbus link and Closing stops the thread.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System;
namespace Monitor
{
    public class Communication
    {
        public const ushort MaxRegsToMerge = 8;
        private string[] modules;
        public string[] Modules { get { return modules; } set { if (modules != value) { modules = value; } } }
        public bool bReset;
        /// <summary>
        /// The worker thread reads these flags as boxed values. Every key is set in the
        /// constructor, because a missing entry would throw when read.
        /// </summary>
        public ConcurrentDictionary<CommParameters, object> CommPar;
        public enum CommParameters { Connected, State, Closing, FirstRead, ReqestCyclicReads, SocketClose }
        public ConcurrentQueue<ModRegPeriodic> RequestPeriodic;
        /// <summary>
        /// Keyed by array instances, so lookups match by reference, not by content.
        /// </summary>
        public ConcurrentDictionary<ModRead[], ConcurrentQueue<RegValues[]> > Request1Read;
        public ConcurrentDictionary<ModWrite[], ConcurrentQueue<int[]>> Request1Write;
		ConcurrentQueue<ModWrite> WriteRequest;
		ConcurrentQueue<ModWrite>WriteResponse;
		ConcurrentQueue<ModRead> ReadRequest;
		ConcurrentQueue<ModRead> ReadResponse;
		ConcurrentQueue<CommLowLevel> CommReq;
		ConcurrentQueue<CommLowLevel> CommResp;
		private AutoResetEvent CommDataPresent;
		private List<RegWork> Regs;
		/// <summary>
		/// Maps each periodic request key to the queue its readings go to; only the worker thread
		/// touches it.
		/// </summary>
		private Dictionary<DispatchKey, ConcurrentQueue<ModuleValue[]>> DispatchVal;
		public event Action TimeReset;
		public Communication()
        {
            CommPar = new ConcurrentDictionary<CommParameters, object>();
            RequestPeriodic = new ConcurrentQueue<ModRegPeriodic>();
            Request1Read = new ConcurrentDictionary<ModRead[], ConcurrentQueue<RegValues[]>>();
            Request1Write = new ConcurrentDictionary<ModWrite[], ConcurrentQueue<int[]>>();
            WriteResponse = new ConcurrentQueue<ModWrite>();
            WriteRequest = new ConcurrentQueue<ModWrite>();
            ReadResponse = new ConcurrentQueue<ModRead>();
            ReadRequest = new ConcurrentQueue<ModRead>();
            CommReq = new ConcurrentQueue<CommLowLevel>();
            CommResp = new ConcurrentQueue<CommLowLevel>();
            CommDataPresent = new AutoResetEvent(false);
            Regs = new List<RegWork>();
			DispatchVal = new Dictionary<DispatchKey, ConcurrentQueue<ModuleValue[]>>();
			
			// All flags are set before the thread starts, because the thread reads them at once.
			CommPar[CommParameters.Connected] = false;
            CommPar[CommParameters.State] = "Starting...";
            CommPar[CommParameters.Closing] = false;
            CommPar[CommParameters.FirstRead] = false;
            CommPar[CommParameters.ReqestCyclicReads] = true;
            CommPar[CommParameters.SocketClose] = false;
            work_thread  = new Thread(PeriodicReadThd);
            work_thread.Start();
        }
		public bool bWrite(ushort modul, ushort Reg, ushort[] Val)
        {
			// Returns false without queuing anything when not connected.
			if(!(bool)CommPar[CommParameters.Connected])
				return false;
            ModWrite Req = new ModWrite(modul, Reg, Val);
			WriteRequest.Enqueue(Req);
			ModWrite Resp;
			bool bCheck = true;
			// Polls the shared response queue every 10 ms. i counts down from 200, so the wait
			// ends after about 2 s at most, and even a response that is already waiting costs one
			// 10 ms sleep.
			int i = 200;
			while(bCheck) {
				if(i == 0 || WriteResponse.Count >0) {
					bCheck = false;
				}
				Thread.Sleep(10);
				i--;
			}
			// Takes whatever response is first in the queue. A mismatch with the request is only
			// traced, and its bReady is still returned; a timeout leaves Resp null and returns
			// false.
			WriteResponse.TryDequeue(out Resp);
			if(Resp == null)
				return false;
			if(!Req.Equals(Resp)) {
				System.Diagnostics.Trace.WriteLine("Write to reg" + Reg.ToString() + " val=" + Val.ToString() + " Wrong responce reg=" + Resp.register.ToString() + " val=" + Resp.value.ToString());
			}
			return Resp.bReady;
		}
		public bool bWrite(ushort modul, ushort Reg, ushort[] Val, short NumRegs)
		{
			if(!(bool)CommPar[CommParameters.Connected])
				return false;
			ushort[] RegVals = new ushort[NumRegs];
			int i;
			for (i = 0; i < NumRegs; i++) {
				// Val is indexed by register number: Reg 10 with NumRegs 3 copies Val[10], Val[11]
				// and Val[12], so Val needs at least Reg + NumRegs entries.
				RegVals[i] = Val[Reg + i];
			}
			ModWrite Req = new ModWrite(modul, Reg, RegVals);
			WriteRequest.Enqueue(Req);
			ModWrite Resp;
			bool bCheck = true;
			int ic = 200;
			while(bCheck) {
				if(ic == 0 || WriteResponse.Count > 0) {
					bCheck = false;
				}
				Thread.Sleep(10);
				ic--;
			}
			WriteResponse.TryDequeue(out Resp);
			if(Resp == null)
				return false;
			if(!Req.Equals(Resp)) {
				System.Diagnostics.Trace.WriteLine("Write to reg" + Reg.ToString() + " val=" + Val.ToString() + " Wrong responce reg=" + Resp.register.ToString() + " val=" + Resp.value.ToString());
			}
			return Resp.bReady;
		}
		/** Отправка асинхронного запроса на чтение регистров из модуля и возврат однократного результата
		 * 
		 * */
		public int[] bRead(ushort modul, ushort Reg, ushort NumRegs)
		{
			// Returns null when not connected, or when no response arrives within the same 2 s
			// poll that bWrite uses.
			if(!(bool)CommPar[CommParameters.Connected])
				return null;
			ModRead Req = new ModRead(modul, Reg, NumRegs);
			ReadRequest.Enqueue(Req);
			ModRead Resp;
			bool bCheck = true;
			int i = 200;
			while(bCheck) {
				if(i == 0 || ReadResponse.Count > 0) {
					bCheck = false;
				}
				Thread.Sleep(10);
				i--;
			}
			ReadResponse.TryDequeue(out Resp);
			if(Resp == null)
				return null;
			if(!Req.Equals(Resp)) {
				System.Diagnostics.Trace.WriteLine("Read to reg" + Reg.ToString() + " Wrong responce reg=" + Req.register.ToString());
			}
			return Resp.Res;
		}
		private void CommThd(object o)
		{
			CommLowLevel ComLL;
			while(true) {
				// Each time CommDataPresent is signalled, empties CommReq and discards every item.
				CommDataPresent.WaitOne();
				
				while(CommReq.Count > 0) {
					CommReq.TryDequeue(out ComLL);
				}
			}
		}
		
		
		Thread work_thread;
        /*Запускается параллелный поток, и передает ему параметры */
        private void PeriodicReadThd(object o) {
			// timer measures the schedule. mod_tcp keeps one Modbus TCP link across passes, while
			// telnet is reconnected for each module.
			Stopwatch timer = new Stopwatch();
			modbus mod_tcp = new modbus();
			modbus telnet = new modbus();
            bool modTCP_Connected = false;
			while (true)
            {
                try {
			    	// Closing stops the thread by aborting it from inside.
			    	if((bool)CommPar[CommParameters.Closing]) {
                    	work_thread.Abort();
                	}

                	CommPar[CommParameters.State] = "Working";
                	Thread.Sleep(50);

                	int dTime;
                	List<RegWork> regs_list = new List<RegWork>();
                	List<object[]> regs_list1 = new List<object[]>();

                	// SocketClose drops the Modbus link once and clears itself, so the next Modbus
                	// entry reconnects.
                	if((bool)CommPar[CommParameters.SocketClose]) {
                    	mod_tcp.Dispose();
                    	modTCP_Connected = false;
                    	CommPar[CommParameters.SocketClose] = false;
                	}

                	// With bReset set, TimeReset subscribers are notified before the clock
                	// restarts from zero.
                	if((bool)CommPar[CommParameters.ReqestCyclicReads] && bReset && TimeReset != null) {
                        TimeReset();
                    	timer.Restart();
                	}
                	// A timer that has never run is started here.
                	if(((bool)CommPar[CommParameters.ReqestCyclicReads] == true) && timer.Elapsed == TimeSpan.Zero) {
                    	timer.Restart();
                	}

                	// While cyclic reads are off, the outer loop only sleeps 50 ms per pass.
                	while ((bool)CommPar[CommParameters.ReqestCyclicReads])
                	{
                    	// Requests are moved into Regs and DispatchVal only on this thread, so
                    	// neither collection needs locking. A DispatchKey already present makes
                    	// Dictionary.Add throw before Regs takes it, and the outer catch handles it.
                    	while (RequestPeriodic.Count > 0)
                    	{
                        	ModRegPeriodic a;
                        	RequestPeriodic.TryDequeue(out a);
                        	DispatchVal.Add(a.DK,a.Result);
                        	Regs.Add(new RegWork(a.DK, a.RefreshInterval, a.Reg));
                    	}
                    	// t_disp marks the start of this pass; the sleep and the TimeLeft updates
                    	// below are measured from it.
                    	long t_disp = timer.ElapsedMilliseconds;
                    	if (Regs.Count > 0)
                    	{
                    
                        	t_disp = timer.ElapsedMilliseconds;
                        	foreach (var r in Regs)
                        	{
                            	// Due entries are copied, and TimeLeft grows by one Period instead
                            	// of being reset, so each register keeps its own cadence even when
                            	// a pass runs late.
                            	if(r.TimeLeft <= 0) {
                                	regs_list.Add(new RegWork(r.DK, r.Period, r.Reg));
                                	r.TimeLeft += r.Period;
                            	}
                        	}
                        	if (regs_list.Count != 0)
                        	{
                            	for (int i = 0; i < regs_list.Count; i++)
                            	{
                                	List<byte[]> s = regs_list[i].Reg;
                                	regs_list1.Add(new object[]{s,regs_list[i].DK});
                            	}
								int[] ress = null;
								ParceTelnet res_obj = null;
								ModuleValue[] m_v = null;
								int u = 0;
								foreach (var x in regs_list1)
								{
									List<byte[]> l = (List<byte[]>)x[0];
									DispatchKey dk = (DispatchKey)x[1];
									string[] addresses = dk.sList;
									// Each module in sList is opened by telnet on port 23, one
									// connection per module, and is disposed after its reads. Each
									// stored value is the sum of parsed fields 6 and 7. An entry
									// with bMaxVals false reads them too when no entry did earlier
									// in the pass.
									if(dk.bMaxVals == true || dk.bMaxVals == false && m_v == null) {
								    	m_v = new ModuleValue[addresses.Length];
								    	u = 0;
										for(int f = 0; f < addresses.Length; f++)
                                    	{
									    	bool bConn = telnet.ConnectSync(addresses[f], 23); 
	    									int st = 0;
	                                    	if (bConn)
	    									{
	    										ress = new int[l.Count];
	    										foreach (var tr in l)
	    										{
	    											res_obj = telnet.Telnet(tr);
	    											if (res_obj == null)
	    											{
	    												ress = null;
	    												break;
	    											}									
	    											ress[st++] = res_obj.parceDict[6].iValue + res_obj.parceDict[7].iValue;
	    										}
	    									}
	    									else
	    										ress = null;
	                                    	string s = telnet._STATUS;
									    	telnet.Dispose();
									    	// u numbers modules from 1 in ModuleValue.
									    	m_v[u] = new ModuleValue(dk,u + 1, ress, s);
									    	u++;
									    	if((bool)CommPar[CommParameters.Closing]) {
									        	work_thread.Abort();
									    	}
                                    	}
									}
									else if (dk.bMaxVals == false) {
								    	// This branch copies the values of the previous entry
								    	// under the new key, which filled m_v earlier in the same
								    	// pass. The arrays are copied too: the peak diagram raises
								    	// its own in place.
								    	ModuleValue[] m_v2 = new ModuleValue[m_v.Length];
										for(var d = 0; d < m_v.Length;d++) 
											m_v2[d] = new ModuleValue(dk,m_v[d].iMNum, m_v[d].value == null ? null : (int[])m_v[d].value.Clone(), m_v[d].status);
										m_v = m_v2;
									}
									else {
										m_v = new ModuleValue[addresses.Length];
										for (int f = 0; f < addresses.Length; f++)
                                    	{
											// The Modbus link is reused while reads succeed. Each
											// read's result becomes the connected flag, so a
											// failed read causes a reconnect on the next use.
											if(!modTCP_Connected) {
												modTCP_Connected=mod_tcp.ConnectSync(addresses[f], 502);
											}
	    									if (modTCP_Connected)
	    									{
	    										ress = new int[l.Count];
	    										modTCP_Connected=mod_tcp.ReadHoldingRegister1(l[f][0], l[f][1]);
	    									}
	    									else
	    										ress = null;
											if((bool)CommPar[CommParameters.Closing]) {
												work_thread.Abort();
											}
										}
										string s = mod_tcp._STATUS;
										m_v[u] = new ModuleValue(dk,u + 1, ress, s);
								    	u++;
									}
								
									// Results are sent only if the key is still registered and has
									// a queue.
									if (Enumerable.Contains( DispatchVal.Keys, dk) && DispatchVal[dk] != null)
									{
                                    	DispatchVal[dk].Enqueue(m_v);
									}
                            	}
                            	// The lists outlive each inner pass, so they are emptied for the
                            	// next one.
                            	regs_list.Clear();
                            	regs_list1.Clear();
                        	}
                        	// Sleeps until the earliest register is due, less the time this pass
                        	// took. With a minimum TimeLeft of 200 and a 30 ms pass, it sleeps 170
                        	// ms; with no register yet it waits 50 ms.
                        	dTime = (Regs.Count > 0 ? Regs.Min(r => r.TimeLeft) : 50) - ((int)(timer.ElapsedMilliseconds - t_disp));
                        	if((bool)CommPar[CommParameters.Closing]) {
								work_thread.Abort();
							}
							if (dTime > 0) {
								Thread.Sleep(dTime);
							}
                        	// The time from the start of the pass through the sleep, plus 1 ms, is
                        	// subtracted from every register. With a 30 ms pass and a 170 ms
                        	// sleep, each TimeLeft drops by 201.
                        	int dElapsed = (int)(timer.ElapsedMilliseconds - t_disp) + 1;
                        	foreach (var r in Regs) {
                            	r.TimeLeft -= dElapsed;
                        	}
                    	}
                	}
					} catch (Exception e) {
                // Errors are traced, and after 50 ms the outer loop resumes; Regs and DispatchVal
                // keep their contents.
                System.Diagnostics.Trace.WriteLine("comm1: " + e.Message);
                Thread.Sleep(50);
						}
           	}
        }
    }
}
