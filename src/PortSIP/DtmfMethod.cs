namespace PortSIP{public enum DTMF_METHOD{DTMF_RFC2833 = 0,DTMF_INFO = 1}}
