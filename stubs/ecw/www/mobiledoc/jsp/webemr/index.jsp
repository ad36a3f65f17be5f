<!-- Stand-in for eCW's signed-in app page (/mobiledoc/jsp/webemr/index.jsp), served by
     stubs/ecw/eCWUrlLaunch. It sets window.global.TrUserId and .sessionDID as eCW's page does
     when signed in; its buttons make fetch/XHR calls to the stub's JSON endpoint
     /mobiledoc/emr/api/<name>, so a debug capture has requests and clicks to record. -->
<!doctype html>
<html>
<head>
<meta charset="utf-8">
<title>eCW (stand-in)</title>
</head>
<body>
<h1>eCW stand-in</h1>
<p>Signed in as user <span id="user"></span>, session <span id="session"></span>.</p>
<button id="btnPatients" class="btn">Patients</button>
<button id="btnSave" class="btn">Save note</button>
<pre id="out"></pre>
<script>
  window.global = {
    TrUserId: 4242,
    sessionDID: Array.from(crypto.getRandomValues(new Uint8Array(8)), b => b.toString(16).padStart(2, '0')).join('')
  };
  document.getElementById('user').textContent = global.TrUserId;
  document.getElementById('session').textContent = global.sessionDID;
  const out = document.getElementById('out');
  // Patients: a fetch GET.
  document.getElementById('btnPatients').onclick = () =>
    fetch('/mobiledoc/emr/api/patients?TrUserId=' + global.TrUserId)
      .then(r => r.json()).then(j => out.textContent = JSON.stringify(j));
  // Save note: an XHR POST with a form body.
  document.getElementById('btnSave').onclick = () => {
    const xhr = new XMLHttpRequest();
    xhr.open('POST', '/mobiledoc/emr/api/saveNote');
    xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
    xhr.onload = () => out.textContent = xhr.responseText;
    xhr.send('patientId=1001&note=test');
  };
</script>
</body>
</html>
