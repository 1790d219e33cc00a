<?php
// Stand-in for the LANVEDOR Radio web application: a list of stations kept in the data folder.
require __DIR__ . '/lib.php';
$datei = glxr_daten() . '/sender.json';
$sender = is_file($datei) ? json_decode(file_get_contents($datei), true) : [];
if ($_SERVER['REQUEST_METHOD'] === 'POST' && trim($_POST['name'] ?? '') !== '') {
    $sender[] = ['name' => trim($_POST['name']), 'url' => trim($_POST['url'] ?? '')];
    file_put_contents($datei, json_encode($sender));
}
?><!DOCTYPE html>
<html lang="de"><head><meta charset="utf-8"><title>LANVEDOR Radio</title></head>
<body>
<h1><img src="logos/standard.svg" alt="" width="32"> LANVEDOR Radio <?= htmlspecialchars(GLXR_VERSION) ?></h1>
<ul>
<?php foreach ($sender as $s): ?>
  <li><a href="<?= htmlspecialchars($s['url']) ?>"><?= htmlspecialchars($s['name']) ?></a></li>
<?php endforeach ?>
</ul>
<form method="post"><input name="name" placeholder="Sender"> <input name="url" placeholder="Stream-URL"> <button>+</button></form>
</body></html>
